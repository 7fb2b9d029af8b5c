using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

// Each test class hosts its own app with PowerShell sessions; one at a time keeps the page tests' waits short.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExchangeReportPlus.Tests;

/// <summary>
/// The web app hosted in-process (Development) on its own data folder, with the Exchange stand-in loaded
/// and the registry stand-in listening on a free localhost port.
/// </summary>
public sealed class AppFactory : WebApplicationFactory<ExchangeReportPlus.Host.Program>
{
    public static readonly string RepoRoot = FindRepoRoot();
    public string DataPath { get; } = Directory.CreateTempSubdirectory("reportex-test-").FullName;
    public string ExchangeDataPath { get; }
    public WebApplication Registry { get; }
    public string RegistryUrl { get; }

    public AppFactory()
    {
        ExchangeDataPath = Path.Combine(DataPath, "exchange-data.json");
        File.Copy(Path.Combine(RepoRoot, "stubs/ExchangeStandIn/exchange-data.json"), ExchangeDataPath);
        Registry = RegistryStandIn.Program.Create([], "http://127.0.0.1:0", Path.Combine(RepoRoot, "stubs/RegistryStandIn"));
        Registry.StartAsync().GetAwaiter().GetResult();
        RegistryUrl = Registry.Urls.First();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={Path.Combine(DataPath, "reportex.db")}");
        builder.UseSetting("Storage:DataPath", DataPath);
        builder.UseSetting("ExchangeStandIn:ModulePath", Path.Combine(RepoRoot, "stubs/ExchangeStandIn/ExchangeStandIn.psm1"));
        builder.UseSetting("ExchangeStandIn:DataPath", ExchangeDataPath);
        builder.UseSetting("MarketplaceSettings:RegistryUrl", RegistryUrl);
    }

    /// <summary>Runs <paramref name="work"/> with a fresh DI scope of the app.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    public ExchangeReportPlusDbContext NewDb() => Services.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<ExchangeReportPlusDbContext>>().CreateDbContext();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) Registry.StopAsync().GetAwaiter().GetResult();
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "ExchangeReportPlus.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}
