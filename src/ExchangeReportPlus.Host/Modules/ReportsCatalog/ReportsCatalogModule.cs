using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Shared.Abstractions;

namespace ExchangeReportPlus.Modules.ReportsCatalog;

public sealed class ReportsCatalogModule : IModule
{
    public void Register(IServiceCollection services, IConfiguration? configuration)
    {
        services.AddScoped<ReportsCatalogService>();
        // One token cache for the whole process (MarketplaceService itself is scoped).
        services.AddSingleton<MarketplaceRegistryClient>();
    }
}
