namespace ExchangeReportPlus.Shared.Licensing;

public enum ReportRunDecision
{
    /// <summary>
    /// Allowed is the only value that permits a run.
    /// </summary>
    Allowed,
    TrialDailyLimitReached,
    TrialUnavailableReportLimitReached,
    LicenseExpired,
    LicenseNotActivated,
    LicenseInvalid,
    LcSignatureInvalid,
    LcNameMismatch,
}
