/*
 * Registers the SQLite database, data protection and the error-log services, creating the data and
 * database folders first. Paths from configuration are joined to the content root; Path.Combine
 * passes an absolute path through unchanged.
 */
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Infrastructure.Diagnostics;
using ExchangeReportPlus.Shared.Abstractions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Infrastructure;

public sealed class InfrastructureModule : IModule
{
    public void Register(IServiceCollection services, IConfiguration? configuration)
    {
        // Relative paths (the data folder, "Data Source=data/...") resolve against the content root.
        var root = configuration?[HostDefaults.ContentRootKey] ?? Directory.GetCurrentDirectory();
        var dataPath = Path.Combine(root, configuration?["Storage:DataPath"] ?? "data");
        // Example: content root /srv/app with no connection string gives Data Source
        // /srv/app/data/reportex.db.
        var db = new SqliteConnectionStringBuilder(configuration?.GetConnectionString("Default") ?? "Data Source=data/reportex.db");
        db.DataSource = Path.Combine(root, db.DataSource);
        Directory.CreateDirectory(dataPath);
        Directory.CreateDirectory(Path.GetDirectoryName(db.DataSource)!);

        // The factory registration also makes the context resolvable as a scoped service.
        services.AddDbContextFactory<ExchangeReportPlusDbContext>(o => o.UseSqlite(db.ConnectionString));
        // Keys go to a keys folder under dataPath; values protected with a key ring that is gone
        // can no longer be decrypted.
        services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataPath, "keys")));
        services.AddHttpContextAccessor();
        services.AddScoped<ApplicationErrorLogService>();
        // Both registrations resolve to the same scoped instance within one scope.
        services.AddScoped<IHandledExceptionRecorder>(sp => sp.GetRequiredService<ApplicationErrorLogService>());
    }
}
