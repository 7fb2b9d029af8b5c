namespace ExchangeReportPlus.Shared.Licensing;

public interface ILicenseService
{
    /// <summary>Never throws: a licence that cannot be read comes back invalid with ErrorReason set.</summary>
    Task<LicenseDetailDto> GetDetailAsync(CancellationToken ct = default);
    Task<LicenseBlockedState?> GetBlockedStateAsync(CancellationToken ct = default);
    Task ClearBlockedStateAsync(CancellationToken ct = default);
    Task<(bool Success, string? Error)> ActivateAsync(string licenseKey, CancellationToken ct = default);
    Task<(bool Success, string? Error)> UpgradeAsync(CancellationToken ct = default);
    Task<(bool Success, string? Error)> DeactivateAsync(CancellationToken ct = default);
}
