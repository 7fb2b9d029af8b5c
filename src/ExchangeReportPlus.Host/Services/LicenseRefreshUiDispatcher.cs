namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Tells every open layout that a licence or catalogue install was committed, so each one reloads
/// its licence state. Looked up only on Windows; not registered here.
/// </summary>
public sealed class LicenseRefreshUiDispatcher
{
    public event Action? InstallCommitted;

    public void NotifyInstallCommitted() => InstallCommitted?.Invoke();
}
