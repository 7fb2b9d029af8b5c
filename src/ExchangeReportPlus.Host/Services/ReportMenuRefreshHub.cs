namespace ExchangeReportPlus.Host.Services;

/// <summary>Per-circuit events the report menu reloads on.</summary>
public sealed class ReportMenuRefreshHub : IReportMenuRefreshHub
{
    public event Action? ReportsChanged;
    public event Action? LicenseChanged;
    public void NotifyReportsChanged() => ReportsChanged?.Invoke();
    public void NotifyLicenseChanged() => LicenseChanged?.Invoke();
}
