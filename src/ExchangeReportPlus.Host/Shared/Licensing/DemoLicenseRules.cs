namespace ExchangeReportPlus.Shared.Licensing;

/// <summary>
/// A demo runs every report until it expires. After that the free tier runs the first
/// <see cref="FreeReportLimit"/> distinct reports recorded and locks the rest.
/// </summary>
public static class DemoLicenseRules
{
    public const int FreeReportLimit = 10;

    /// <param name="freeTierExhausted">True when no further report may take a free slot.</param>
    public static ReportLicenseMode ResolveMode(bool freeTierExhausted, bool isDemoExpired) =>
        !isDemoExpired ? ReportLicenseMode.Demo
        : freeTierExhausted ? ReportLicenseMode.DemoFreeTierExhausted
        : ReportLicenseMode.DemoFreeTierActive;

    /// <param name="usedReportIds">Recorded reports in first-run order; the first ten hold the free slots.</param>
    public static ReportRunDecision EvaluateRun(
        bool freeTierExhausted, bool isDemoExpired, int uniqueReportCount, IReadOnlyList<Guid> usedReportIds, Guid reportId) =>
        !isDemoExpired
        || usedReportIds.Take(FreeReportLimit).Contains(reportId)
        || (!freeTierExhausted && uniqueReportCount < FreeReportLimit)
            ? ReportRunDecision.Allowed
            : ReportRunDecision.TrialUnavailableReportLimitReached;
}
