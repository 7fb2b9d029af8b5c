namespace ExchangeReportPlus.Shared.Licensing;

public enum LicenseBlockedUiPhase
{
    HardBlocked,
    /// <summary>The blocked key was released; it must be activated again.</summary>
    UpgradeRequired,
}

public sealed record LicenseBlockedState(string? Message, bool IsUserError, LicenseBlockedUiPhase Phase);
