using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// The licence-blocked state: the stored phase (AppPreferences LicenseBlockedReason and
/// LicenseBlockedPhase) and this circuit's blocked notice, which MainLayout drives. StateChanged
/// fires only on a real change, since MainLayout answers it by setting the state again.
/// </summary>
public sealed class LicenseBlockedStateStore(IDbContextFactory<ExchangeReportPlusDbContext> dbFactory)
{
    public event Action? StateChanged;

    public bool IsBlocked { get; private set; }
    public string? Message { get; private set; }
    public bool IsUserError { get; private set; }

    public void SetBlocked(string? message, bool isUserError)
    {
        if (IsBlocked && Message == message && IsUserError == isUserError)
            return;
        (IsBlocked, Message, IsUserError) = (true, message, isUserError);
        StateChanged?.Invoke();
    }

    public void Clear()
    {
        if (!IsBlocked)
            return;
        (IsBlocked, Message, IsUserError) = (false, null, false);
        StateChanged?.Invoke();
    }

    public async Task<LicenseBlockedState?> GetAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var prefs = await db.AppPreferences.AsNoTracking()
            .Where(x => x.Key == PreferenceKeys.LicenseBlockedReason || x.Key == PreferenceKeys.LicenseBlockedPhase)
            .ToListAsync(ct).ConfigureAwait(false);
        var phase = prefs.FirstOrDefault(x => x.Key == PreferenceKeys.LicenseBlockedPhase)?.Value;
        return Enum.TryParse<LicenseBlockedUiPhase>(phase, out var p)
            ? new LicenseBlockedState(prefs.FirstOrDefault(x => x.Key == PreferenceKeys.LicenseBlockedReason)?.Value, false, p)
            : null;
    }

    /// <summary>Stores a blocked phase, as when the licence server reports the key blocked.</summary>
    public Task SetPhaseAsync(LicenseBlockedUiPhase phase, string? reason, CancellationToken ct = default) =>
        WriteAsync(phase.ToString(), reason ?? string.Empty, ct);

    /// <summary>A released key must be activated again.</summary>
    public Task SetDeactivatedPhaseAsync(CancellationToken ct = default) =>
        WriteAsync(nameof(LicenseBlockedUiPhase.UpgradeRequired), null, ct);

    public Task ClearAsync(CancellationToken ct = default) => WriteAsync(null, null, ct);

    /// <summary>A null phase removes both rows; a null reason keeps the stored one.</summary>
    private async Task WriteAsync(string? phase, string? reason, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var rows = await db.AppPreferences
            .Where(x => x.Key == PreferenceKeys.LicenseBlockedReason || x.Key == PreferenceKeys.LicenseBlockedPhase)
            .ToListAsync(ct).ConfigureAwait(false);
        if (phase is null)
            db.AppPreferences.RemoveRange(rows);
        else
        {
            Set(PreferenceKeys.LicenseBlockedPhase, phase);
            if (reason is not null)
                Set(PreferenceKeys.LicenseBlockedReason, reason);
        }

        if (await db.SaveChangesAsync(ct).ConfigureAwait(false) > 0)
            StateChanged?.Invoke();

        void Set(string key, string value)
        {
            var row = rows.FirstOrDefault(x => x.Key == key);
            if (row is null)
                db.AppPreferences.Add(new AppPreference { Key = key, Value = value });
            else
                row.Value = value;
        }
    }
}
