namespace ExchangeReportPlus.Shared.Licensing;

public interface IReportLicenseGate
{
    Task<ReportLicenseStatus> GetStatusAsync(CancellationToken ct = default);
    Task<ReportRunDecision> CanRunReportAsync(Guid reportDefinitionId, CancellationToken ct = default);

    /// <summary>Records a demo run of the report; call once a run is allowed.</summary>
    Task RecordDemoAttemptAsync(Guid reportDefinitionId, CancellationToken ct = default);
}
