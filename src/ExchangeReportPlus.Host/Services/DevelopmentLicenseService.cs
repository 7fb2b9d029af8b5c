/*
 * Resolves license details by asking _hcAdmin first and, when that result is invalid or the call
 * throws, falling back to three AppPreferences rows (DevLicenseMode, DevLicenseKey,
 * DevLicenseActivatedUtc) that stand in as a local license. Activation writes those rows and
 * clears the blocked state. Deactivation deletes them, moves an existing blocked state to its
 * deactivated phase, then re-seeds a DEMO. Reads seed a DEMO first when no mode row exists. Each
 * helper opens its own DbContext from the factory, so no context is shared between calls.
 */
using Microsoft.EntityFrameworkCore;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Shared.Licensing;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Uses HC.Admin license reads when available; falls back to a local Development license store.
/// </summary>
public sealed class DevelopmentLicenseService : ILicenseService
{
    /// <summary>
    /// Length of the demo window in days, used both to count down DaysRemaining and to place
    /// DisplayExpiryDate.
    /// </summary>
    private const short DefaultDemoDays = 30;

    private readonly HcAdminLicenseService _hcAdmin;
    private readonly LicenseBlockedStateStore _blockedStateStore;
    private readonly IDbContextFactory<ExchangeReportPlusDbContext> _dbFactory;
    private readonly ILogger<DevelopmentLicenseService> _logger;

    public DevelopmentLicenseService(
        HcAdminLicenseService hcAdmin,
        LicenseBlockedStateStore blockedStateStore,
        IDbContextFactory<ExchangeReportPlusDbContext> dbFactory,
        ILogger<DevelopmentLicenseService> logger)
    {
        _hcAdmin = hcAdmin;
        _blockedStateStore = blockedStateStore;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<LicenseDetailDto> GetDetailAsync(CancellationToken ct = default)
    {
        try
        {
            // Any exception here is logged at debug level and swallowed, so callers only ever see
            // the local fallback, never the failure.
            var product = await _hcAdmin.GetDetailAsync(ct).ConfigureAwait(false);
            if (product.IsValid)
                return product;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "HC.Admin license read unavailable in Development; using local Dev license store.");
        }

        // Seeding before reading gives the demo a stored activation time; without it,
        // ReadDevDetailAsync would fall back to "now" on every call and the demo could never run
        // out.
        await EnsureDevDemoAsync(ct).ConfigureAwait(false);
        return await ReadDevDetailAsync(ct).ConfigureAwait(false);
    }

    public Task<LicenseBlockedState?> GetBlockedStateAsync(CancellationToken ct = default) =>
        _blockedStateStore.GetAsync(ct);

    public Task ClearBlockedStateAsync(CancellationToken ct = default) =>
        _blockedStateStore.ClearAsync(ct);

    public async Task<(bool Success, string? Error)> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return (false, "Enter a license key.");

        // Any casing of "DEMO" is normalised to "DEMO" so the isDemo test and MaskKey agree; any
        // other key is stored trimmed, as given.
        var key = string.Equals(licenseKey.Trim(), "DEMO", StringComparison.OrdinalIgnoreCase) ? "DEMO" : licenseKey.Trim();
        var isDemo = key == "DEMO";

        await WriteDevLicenseAsync(isDemo, key, ct).ConfigureAwait(false);
        // Runs after the write so that a successful local activation also lifts any recorded
        // block.
        await _blockedStateStore.ClearAsync(ct).ConfigureAwait(false);

        _logger.LogInformation("Development license activated locally ({Mode}).", isDemo ? "DEMO" : "Licensed");
        return (true, null);
    }

    public async Task<(bool Success, string? Error)> UpgradeAsync(CancellationToken ct = default)
    {
        // Nothing is written here: success only reflects whether the current detail, from _hcAdmin
        // or the local rows, is already valid.
        var current = await GetDetailAsync(ct).ConfigureAwait(false);
        if (current.IsValid)
            return (true, null);

        return (false, "Upgrade is not available for the Development license store. Activate DEMO or a key in Settings.");
    }

    public async Task<(bool Success, string? Error)> DeactivateAsync(CancellationToken ct = default)
    {
        // All three deletions share one context and one SaveChangesAsync, so they are committed
        // together.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await RemoveAsync(db, "DevLicenseMode", ct).ConfigureAwait(false);
        await RemoveAsync(db, "DevLicenseKey", ct).ConfigureAwait(false);
        await RemoveAsync(db, "DevLicenseActivatedUtc", ct).ConfigureAwait(false);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        var blocked = await _blockedStateStore.GetAsync(ct).ConfigureAwait(false);
        if (blocked is not null)
            await _blockedStateStore.SetDeactivatedPhaseAsync(ct).ConfigureAwait(false);

        // Because the mode row was just removed, this always writes a fresh DEMO with a new
        // activation time, starting a full 30-day window.
        await EnsureDevDemoAsync(ct).ConfigureAwait(false);
        return (true, null);
    }

    private async Task EnsureDevDemoAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var mode = await db.AppPreferences.AsNoTracking()
            .Where(x => x.Key == "DevLicenseMode")
            .Select(x => x.Value)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // Only the presence of a non-blank mode matters; its value is not checked.
        if (!string.IsNullOrWhiteSpace(mode))
            return;

        await WriteDevLicenseAsync(isDemo: true, key: "DEMO", ct).ConfigureAwait(false);
        _logger.LogInformation("Development DEMO license auto-activated (local store).");
    }

    private async Task WriteDevLicenseAsync(bool isDemo, string key, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await UpsertAsync(db, "DevLicenseMode", isDemo ? "Demo" : "Licensed", ct).ConfigureAwait(false);
        await UpsertAsync(db, "DevLicenseKey", key, ct).ConfigureAwait(false);
        // The round-trip "O" format is what ReadDevDetailAsync parses back with
        // DateTimeOffset.TryParse.
        await UpsertAsync(db, "DevLicenseActivatedUtc", DateTimeOffset.UtcNow.ToString("O"), ct).ConfigureAwait(false);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private async Task<LicenseDetailDto> ReadDevDetailAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var prefs = await db.AppPreferences.AsNoTracking()
            .Where(x => x.Key == "DevLicenseMode" || x.Key == "DevLicenseKey" || x.Key == "DevLicenseActivatedUtc")
            .ToListAsync(ct).ConfigureAwait(false);

        // Missing rows default to a demo with key "DEMO".
        var mode = prefs.FirstOrDefault(x => x.Key == "DevLicenseMode")?.Value ?? "Demo";
        var key = prefs.FirstOrDefault(x => x.Key == "DevLicenseKey")?.Value ?? "DEMO";
        var activatedRaw = prefs.FirstOrDefault(x => x.Key == "DevLicenseActivatedUtc")?.Value;

        // A missing or unparsable timestamp counts as activated now, which yields the full 30
        // days.
        var activated = DateTimeOffset.TryParse(activatedRaw, out var act) ? act : DateTimeOffset.UtcNow;
        // Any mode other than "Licensed", compared case-insensitively, is treated as a demo.
        var isDemo = !string.Equals(mode, "Licensed", StringComparison.OrdinalIgnoreCase);
        // The cast truncates the elapsed days, for example 12.7 days elapsed gives 30 - 12 = 18;
        // after 31 days the result -1 clamps to 0, and a future timestamp clamps to 30.
        var days = (short)Math.Clamp(
            DefaultDemoDays - (int)(DateTimeOffset.UtcNow - activated).TotalDays, 0, DefaultDemoDays);
        // Only a demo can expire; a licensed mode stays valid even though its DaysRemaining still
        // counts down.
        var expired = isDemo && days <= 0;
        var displayExpiry = DateOnly.FromDateTime(activated.UtcDateTime.AddDays(DefaultDemoDays));

        var isValid = !expired;
        // A licensed mode is reported as "Perpetual"; a demo has an empty activation mode.
        var activationMode = isDemo ? string.Empty : "Perpetual";
        var licenseStatus = LicenseDisplayResolver.ResolveLicenseStatus(isValid, expired, isDemo, !isDemo);
        var activationStatus = LicenseDisplayResolver.ResolveActivationStatus(
            isValid, isDemo, expired, failurePreservedDisplay: false, preserveDisplay: !isDemo || isValid);

        return new LicenseDetailDto(
            IsValid: isValid,
            IsDemo: isDemo,
            IsExpired: expired,
            DaysRemaining: days,
            IsLicenseKey: !isDemo,
            LicenseKeyDisplay: MaskKey(key),
            LicenseNotes: null,
            DisplayExpiryDate: displayExpiry,
            ExpiryFieldLabel: LicenseDisplayResolver.ResolveExpiryFieldLabel(activationMode, isDemo),
            AdditionalLicenseCount: 0,
            HasAdditionalLicenses: false,
            ActivationMode: activationMode,
            LicenseStatus: licenseStatus,
            ActivationStatus: activationStatus);
    }

    /// <summary>
    /// Changes are only staged on the tracked row or added entity; the caller must call
    /// SaveChangesAsync for them to persist.
    /// </summary>
    private static async Task UpsertAsync(ExchangeReportPlusDbContext db, string key, string value, CancellationToken ct)
    {
        // This query is tracked, unlike the reads above, so setting row.Value is picked up on
        // save.
        var row = await db.AppPreferences.FirstOrDefaultAsync(x => x.Key == key, ct).ConfigureAwait(false);
        if (row is null)
            db.AppPreferences.Add(new AppPreference { Key = key, Value = value });
        else
            row.Value = value;
    }

    /// <summary>
    /// A missing row is a no-op; like UpsertAsync, the removal waits for the caller's save.
    /// </summary>
    private static async Task RemoveAsync(ExchangeReportPlusDbContext db, string key, CancellationToken ct)
    {
        var row = await db.AppPreferences.FirstOrDefaultAsync(x => x.Key == key, ct).ConfigureAwait(false);
        if (row is not null)
            db.AppPreferences.Remove(row);
    }

    private static string? MaskKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;
        var k = key.Trim();
        if (k.Equals("DEMO", StringComparison.OrdinalIgnoreCase))
            return "DEMO";
        // Keys of eight characters or fewer are fully starred, so neither end is shown.
        if (k.Length <= 8)
            return new string('*', k.Length);
        // For a 12-character key "ABCD1234EFGH" this gives "ABCD" plus four stars plus "EFGH".
        return k[..4] + new string('*', k.Length - 8) + k[^4..];
    }
}
