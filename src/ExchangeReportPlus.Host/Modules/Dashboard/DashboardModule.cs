using ExchangeReportPlus.Shared.Abstractions;

namespace ExchangeReportPlus.Modules.Dashboard;

/// <summary>
/// DashboardStatsService, the dashboard's only service, is registered by Program.cs.
/// </summary>
public sealed class DashboardModule : IModule
{
    public void Register(IServiceCollection services, IConfiguration? configuration)
    {
    }
}
