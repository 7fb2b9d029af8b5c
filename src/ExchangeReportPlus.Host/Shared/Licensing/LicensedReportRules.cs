namespace ExchangeReportPlus.Shared.Licensing;

/// <summary>A licence key runs every report until it is expired, not activated or blocked.</summary>
public static class LicensedReportRules
{
    /// <summary>
    /// Order matters: blocked wins over expired, and expired over valid. An invalid licence with no
    /// ErrorReason counts as not activated; with an ErrorReason, it counts as unreadable.
    /// </summary>
    public static ReportLicenseMode ResolveMode(LicenseDetailDto detail) =>
        detail.IsBlocked ? ReportLicenseMode.LicenseLoadUnavailable
        : detail.IsExpired ? ReportLicenseMode.LicenseExpired
        : detail.IsValid ? ReportLicenseMode.Licensed
        : string.IsNullOrWhiteSpace(detail.ErrorReason) ? ReportLicenseMode.LicenseNotActivated
        : ReportLicenseMode.LicenseLoadUnavailable;

    /// <summary>
    /// Blocked and unreadable licences both map to LicenseInvalid.
    /// </summary>
    public static ReportRunDecision EvaluateRun(LicenseDetailDto detail) => ResolveMode(detail) switch
    {
        ReportLicenseMode.Licensed => ReportRunDecision.Allowed,
        ReportLicenseMode.LicenseExpired => ReportRunDecision.LicenseExpired,
        ReportLicenseMode.LicenseNotActivated => ReportRunDecision.LicenseNotActivated,
        _ => ReportRunDecision.LicenseInvalid,
    };
}
