namespace ExchangeReportPlus.Shared.Licensing;

/// <summary>The gate's view of the licence; UsedReportIds are the recorded demo reports in first-run order.</summary>
public sealed record ReportLicenseStatus(
    ReportLicenseMode Mode,
    bool RunAllowed,
    int UniqueReportCount,
    int FreeReportLimit,
    int DemoDaysRemaining,
    IReadOnlyList<Guid> UsedReportIds,
    string? StatusMessage = null,
    string? ComErrorReason = null)
{
    public bool IsBlocked => !RunAllowed;

    /// <summary>Locked in the free tier, by the same rule as the gate's run check.</summary>
    public bool IsReportLocked(Guid reportId) =>
        Mode is ReportLicenseMode.DemoFreeTierActive or ReportLicenseMode.DemoFreeTierExhausted
        && DemoLicenseRules.EvaluateRun(Mode == ReportLicenseMode.DemoFreeTierExhausted, true, UniqueReportCount, UsedReportIds, reportId)
            != ReportRunDecision.Allowed;

    /// <summary>Null unless blocked. An unreadable licence is not the user's doing; an expired or unactivated one is.</summary>
    public LicenseBlockedState? ToBlockedState() => IsBlocked
        ? new LicenseBlockedState(StatusMessage, Mode != ReportLicenseMode.LicenseLoadUnavailable, LicenseBlockedUiPhase.HardBlocked)
        : null;
}
