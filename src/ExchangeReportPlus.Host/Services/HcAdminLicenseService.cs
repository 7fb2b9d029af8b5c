/*
 * Implements the product licence service on top of the HC.Admin licence component. It turns the
 * component's state into a LicenseDetailDto and its activate, upgrade and deactivate actions into
 * success-or-message pairs. Blocked state lives separately in LicenseBlockedStateStore. A
 * successful activation clears it, and a successful deactivation with a stored block moves it to
 * the upgrade-required phase. Component calls run synchronously and are wrapped in tasks.
 */
using ExchangeReportPlus.Shared.Licensing;
using HcAdmin;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// The product licence, read and changed through the HC.Admin licence component. A refused or
/// failed call gives an invalid licence with ErrorReason, or (false, message) for a change.
/// </summary>
public sealed class HcAdminLicenseService(
    LicenseBlockedStateStore blockedStateStore,
    ILogger<HcAdminLicenseService> logger) : ILicenseService
{
    /// <summary>
    /// One component instance serves every call made through this service.
    /// </summary>
    private readonly HcAdminLicenseComponent _component = new();

    public Task<LicenseDetailDto> GetDetailAsync(CancellationToken ct = default)
    {
        try
        {
            return Task.FromResult(ToDetail(_component.Read()));
        }
        catch (Exception ex)
        {
            // Logged only at Debug level, since the reason reaches the caller in ErrorReason.
            logger.LogDebug(ex, "HC.Admin license read failed.");
            return Task.FromResult(Unavailable(ex.Message));
        }
    }

    public Task<LicenseBlockedState?> GetBlockedStateAsync(CancellationToken ct = default) =>
        blockedStateStore.GetAsync(ct);

    public Task ClearBlockedStateAsync(CancellationToken ct = default) =>
        blockedStateStore.ClearAsync(ct);

    public async Task<(bool Success, string? Error)> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // The stored blocked state is cleared only when activation succeeds.
        if (Call(() => _component.Activate(licenseKey)) is { } error)
            return (false, error);
        await blockedStateStore.ClearAsync(ct).ConfigureAwait(false);
        return (true, null);
    }

    /// <summary>
    /// Upgrade leaves the stored blocked state as it is.
    /// </summary>
    public Task<(bool Success, string? Error)> UpgradeAsync(CancellationToken ct = default) =>
        Task.FromResult(Call(_component.Upgrade) is { } error ? (false, error) : (true, (string?)null));

    public async Task<(bool Success, string? Error)> DeactivateAsync(CancellationToken ct = default)
    {
        if (Call(_component.Deactivate) is { } error)
            return (false, error);
        // As in Development: a blocked key that is released moves to the deactivated phase.
        if (await blockedStateStore.GetAsync(ct).ConfigureAwait(false) is not null)
            await blockedStateStore.SetDeactivatedPhaseAsync(ct).ConfigureAwait(false);
        return (true, null);
    }

    /// <summary>Runs a licence change; returns the refusal text, or null on success.</summary>
    private string? Call(Action change)
    {
        try
        {
            change();
            return null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "HC.Admin license change refused.");
            // The exception text is returned as the refusal message, so a change never throws to
            // the caller.
            return ex.Message;
        }
    }

    private static LicenseDetailDto ToDetail(HcAdminLicense l)
    {
        // A demo expires when no days remain, for example 0 or a negative count. A keyed licence
        // expires when its expiry date is before today in UTC, so it is still valid on the expiry
        // day itself.
        var expired = l.IsDemo ? l.DaysRemaining <= 0 : l.ExpiryDate < DateOnly.FromDateTime(DateTime.UtcNow);
        // Validity needs all three: not expired, not blocked, and either a demo or locally
        // activated; a keyed licence that was never activated is invalid.
        var valid = !expired && !l.IsBlocked && (l.IsDemo || l.IsActivated);
        var isKey = !l.IsDemo && !string.IsNullOrEmpty(l.MaskedKey);
        // A blocked licence shows "Blocked" for both status texts, whatever the other flags say.
        return new LicenseDetailDto(
            IsValid: valid,
            IsDemo: l.IsDemo,
            IsExpired: expired,
            DaysRemaining: l.DaysRemaining,
            IsLicenseKey: isKey,
            LicenseKeyDisplay: l.MaskedKey,
            LicenseNotes: null,
            DisplayExpiryDate: l.ExpiryDate,
            ExpiryFieldLabel: LicenseDisplayResolver.ResolveExpiryFieldLabel(l.ActivationMode, l.IsDemo),
            AdditionalLicenseCount: 0,
            HasAdditionalLicenses: false,
            ActivationMode: l.ActivationMode,
            LicenseStatus: l.IsBlocked ? "Blocked" : LicenseDisplayResolver.ResolveLicenseStatus(valid, expired, l.IsDemo, isKey),
            ActivationStatus: l.IsBlocked
                ? "Blocked"
                : LicenseDisplayResolver.ResolveActivationStatus(valid, l.IsDemo, expired, failurePreservedDisplay: false, preserveDisplay: !l.IsDemo || valid),
            IsBlocked: l.IsBlocked,
            IsLocallyActivated: l.IsActivated);
    }

    /// <summary>No licence could be read: invalid, not activated, with the reason.</summary>
    private static LicenseDetailDto Unavailable(string reason) => new(
        IsValid: false,
        IsDemo: false,
        IsExpired: false,
        DaysRemaining: 0,
        IsLicenseKey: false,
        LicenseKeyDisplay: null,
        LicenseNotes: null,
        DisplayExpiryDate: null,
        ExpiryFieldLabel: null,
        AdditionalLicenseCount: 0,
        HasAdditionalLicenses: false,
        ActivationMode: string.Empty,
        LicenseStatus: LicenseDisplayResolver.ResolveLicenseStatus(false, false, false, false),
        ActivationStatus: LicenseDisplayResolver.ResolveActivationStatus(false, false, false, failurePreservedDisplay: true, preserveDisplay: false),
        ErrorReason: reason);
}
