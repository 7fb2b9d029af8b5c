/*
 * Decides whether reports may run under the current license and tracks which distinct reports a
 * demo installation has run. License facts come from `ILicenseService`; for demo licenses, the set
 * of report IDs already run is stored as an encrypted JSON GUID list in the "InstallMeta"
 * preference row. Reads use a short-lived untracked context. `RecordDemoAttemptAsync` reloads the
 * row with tracking inside a transaction, adds the ID and writes it back. If the stored value
 * cannot be decrypted or parsed, the state counts as 10 reports used and refuses new entries.
 */
using System.Text.Json;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Host.Services;

public sealed class ReportLicenseGateService : IReportLicenseGate
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly ILicenseService _licenseService;
    private readonly IDbContextFactory<ExchangeReportPlusDbContext> _dbFactory;

    public ReportLicenseGateService(
        ILicenseService licenseService,
        IDbContextFactory<ExchangeReportPlusDbContext> dbFactory)
    {
        _licenseService = licenseService;
        _dbFactory = dbFactory;
    }

    public async Task<ReportLicenseStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var detail = await _licenseService.GetDetailAsync(ct).ConfigureAwait(false);
        var demoState = await LoadDemoStateAsync(ct).ConfigureAwait(false);
        var uniqueCount = demoState.UniqueReportCount;

        // Mode resolution is delegated to the rule classes; the demo path passes false as its
        // first argument, the same constant used in `CanRunReportAsync`.
        var mode = detail.IsDemoLicense
            ? DemoLicenseRules.ResolveMode(false, detail.IsDemoExpired)
            : LicensedReportRules.ResolveMode(detail);

        // Expired and free-tier demo modes still report run as allowed; per-report limits are
        // decided separately by `CanRunReportAsync`.
        var runAllowed = mode is ReportLicenseMode.Licensed
            or ReportLicenseMode.Demo
            or ReportLicenseMode.DemoFreeTierActive
            or ReportLicenseMode.DemoFreeTierExhausted;

        var errorReason = string.IsNullOrWhiteSpace(detail.ErrorReason) ? null : detail.ErrorReason.Trim();
        var message = BuildStatusMessage(mode, uniqueCount, detail.DemoDaysRemaining);
        // For expired or unloadable licenses the license service's own error reason, when present,
        // replaces the generic message.
        var display = mode is ReportLicenseMode.LicenseExpired or ReportLicenseMode.LicenseLoadUnavailable
            ? (errorReason ?? message)
            : message;

        return new ReportLicenseStatus(
            mode,
            runAllowed,
            uniqueCount,
            10,
            Math.Max(0, (int)detail.DemoDaysRemaining),
            demoState.ReportIds,
            display,
            errorReason);
    }

    public async Task<ReportRunDecision> CanRunReportAsync(Guid reportDefinitionId, CancellationToken ct = default)
    {
        var detail = await _licenseService.GetDetailAsync(ct).ConfigureAwait(false);

        // Non-demo licenses never touch the stored demo list.
        if (!detail.IsDemoLicense)
            return LicensedReportRules.EvaluateRun(detail);

        var demoState = await LoadDemoStateAsync(ct).ConfigureAwait(false);
        return DemoLicenseRules.EvaluateRun(
            false,
            detail.IsDemoExpired,
            demoState.UniqueReportCount,
            demoState.ReportIds,
            reportDefinitionId);
    }

    public async Task RecordDemoAttemptAsync(Guid reportDefinitionId, CancellationToken ct = default)
    {
        var detail = await _licenseService.GetDetailAsync(ct).ConfigureAwait(false);
        if (!detail.IsDemoLicense)
            return;

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Reading, changing and saving the list share one transaction; when `RecordAttempt`
        // refuses, the method returns without committing, so nothing is written.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        var state = await LoadDemoStateForUpdateAsync(db, ct).ConfigureAwait(false);
        if (!state.RecordAttempt(reportDefinitionId, detail.IsDemoExpired))
            return;

        await SaveDemoStateAsync(db, state, ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    private async Task<DemoLicenseState> LoadDemoStateAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Untracked read on its own context, used only for status and run checks.
        var encrypted = await db.AppPreferences.AsNoTracking()
            .Where(x => x.Key == "InstallMeta")
            .Select(x => x.Value)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        return ParseInstallMeta(encrypted);
    }

    private static async Task<DemoLicenseState> LoadDemoStateForUpdateAsync(ExchangeReportPlusDbContext db, CancellationToken ct)
    {
        // Tracked read so the same entity can be updated by `UpsertPrefAsync` within the caller's
        // context.
        var row = await db.AppPreferences
            .FirstOrDefaultAsync(x => x.Key == "InstallMeta", ct)
            .ConfigureAwait(false);

        return ParseInstallMeta(row?.Value);
    }

    private static DemoLicenseState ParseInstallMeta(string? encrypted)
    {
        if (string.IsNullOrWhiteSpace(encrypted))
            return new DemoLicenseState([]);

        try
        {
            var json = InstallMetaProtector.Unprotect(encrypted);
            // Duplicates are dropped while keeping first-seen order, e.g. [A, B, A] becomes [A, B]
            // with a count of 2.
            var raw = JsonSerializer.Deserialize<List<Guid>>(json, JsonOpts) ?? [];
            var list = new List<Guid>(raw.Count);
            var seen = new HashSet<Guid>();
            foreach (var id in raw)
            {
                if (seen.Add(id))
                    list.Add(id);
            }

            return new DemoLicenseState(list);
        }
        catch
        {
            return new DemoLicenseState([], metaInvalid: true);
        }
    }

    private static async Task SaveDemoStateAsync(ExchangeReportPlusDbContext db, DemoLicenseState state, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(state.ReportIds, JsonOpts);
        var encrypted = InstallMetaProtector.Protect(json);
        await UpsertPrefAsync(db, "InstallMeta", encrypted, ct).ConfigureAwait(false);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private static async Task UpsertPrefAsync(ExchangeReportPlusDbContext db, string key, string value, CancellationToken ct)
    {
        // Queries on the same context that loaded the row, so the existing row is updated in
        // place; a new row is added only when the key is absent.
        var row = await db.AppPreferences.FirstOrDefaultAsync(x => x.Key == key, ct).ConfigureAwait(false);
        if (row is null)
            db.AppPreferences.Add(new AppPreference { Key = key, Value = value });
        else
            row.Value = value;
    }

    private static string? BuildStatusMessage(ReportLicenseMode mode, int uniqueReportCount, short demoDaysRemaining)
    {
        return mode switch
        {
            ReportLicenseMode.Licensed => "A valid license is active for this installation.",
            ReportLicenseMode.Demo => $"Demo mode — {demoDaysRemaining} day(s) remaining.",
            ReportLicenseMode.DemoFreeTierActive => "The demo period has ended. Free access is limited to 10 reports. Activate a license to unlock all.",
            ReportLicenseMode.DemoFreeTierExhausted =>
                uniqueReportCount >= 10
                    ? "The demo period has ended. Free access is limited to 10 reports. Activate a license to unlock all."
                    : "The demo period has ended. Activate a license to unlock all.",
            ReportLicenseMode.LicenseExpired => "Your annual license has expired.",
            ReportLicenseMode.LicenseLoadUnavailable => "Your license is invalid or blocked.",
            ReportLicenseMode.LicenseNotActivated => "Your license is not activated on this installation.",
            _ => null,
        };
    }

    private sealed class DemoLicenseState
    {
        /// <summary>
        /// Mirrors `ReportIds` for quick duplicate checks; both are updated together in
        /// `RecordAttempt`.
        /// </summary>
        private readonly HashSet<Guid> _lookup;
        private bool _metaInvalid;

        public DemoLicenseState(List<Guid> reportIds, bool metaInvalid = false)
        {
            _metaInvalid = metaInvalid;
            _lookup = new HashSet<Guid>(reportIds);
            // The given list is kept as is, so additions in `RecordAttempt` change the list later
            // serialized by `SaveDemoStateAsync`.
            ReportIds = reportIds;
        }

        public List<Guid> ReportIds { get; }

        /// <summary>
        /// Invalid metadata reports the full 10 so the free-tier limit applies.
        /// </summary>
        public int UniqueReportCount => _metaInvalid ? 10 : ReportIds.Count;

        public bool RecordAttempt(Guid reportDefinitionId, bool isDemoExpired)
        {
            if (_metaInvalid || _lookup.Contains(reportDefinitionId))
                return false;

            // The 10-report cap applies only after the demo expires: with 9 IDs stored, one new ID
            // is added to reach 10, and the next new ID is refused; before expiry there is no cap.
            if (isDemoExpired && ReportIds.Count >= 10)
                return false;

            ReportIds.Add(reportDefinitionId);
            _lookup.Add(reportDefinitionId);
            return true;
        }
    }
}
