namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Reloads report branding after an install is committed. Looked up only on Windows; not
/// registered here, and branding comes from CalsalorProductBranding, so there is nothing to reload.
/// </summary>
public sealed class ReportBrandingService
{
    public Task RefreshAsync(CancellationToken ct = default) => Task.CompletedTask;
}
