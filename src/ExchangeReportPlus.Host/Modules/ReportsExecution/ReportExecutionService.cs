/*
 * Runs a report against a connected Exchange instance and keeps each run as a ReportExecutions
 * row, then serves that history for listing, saving, deleting and export. RunAsync checks the
 * definition, instance and licence and saves a Running row. It then either builds sample rows for
 * a scriptless report, or opens the protected script and runs it through the connection manager.
 * Finally it shapes the rows and saves the status, rows and phase timings. The list methods share
 * ListWhereAsync, which sorts and pages in memory; ToCsv and ToPdf are static and work only on a
 * DTO.
 */
using System.Diagnostics;
using System.Management.Automation.Language;
using System.Security.Cryptography;
using System.Text.Json;
using ExchangeReportPlus.Infrastructure;
using ExchangeReportPlus.Infrastructure.Connectivity;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Infrastructure.Diagnostics;
using ExchangeReportPlus.Infrastructure.Security;
using ExchangeReportPlus.Modules.ReportsExecution.Export;
using ExchangeReportPlus.Modules.ReportsExecution.Services;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace ExchangeReportPlus.Modules.ReportsExecution;

/// <summary>Runs reports in the instance's live session and keeps their history (table ReportExecutions).</summary>
public sealed class ReportExecutionService(
    IDbContextFactory<ExchangeReportPlusDbContext> dbFactory,
    IReportLicenseGate licenseGate,
    IInstanceConnectionManager connections,
    IHandledExceptionRecorder errorRecorder,
    IConfiguration configuration,
    IHostEnvironment environment)
{
    /// <summary>
    /// Upper bound on rows generated for a report with no script; a smaller positive MaxResults
    /// lowers it.
    /// </summary>
    private const int SampleRowCount = 10;

    /// <summary>
    /// Licence gate → Running row → open the sealed script → run it in the instance's session → rows;
    /// the row ends Completed or Failed (never throws for a failed script). No script runs on sample rows.
    /// </summary>
    public async Task<ReportExecutionDto> RunAsync(Guid reportDefinitionId, Guid instanceId,
        IReadOnlyDictionary<string, string> parameters, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // A missing report or instance throws before any row is written, so such attempts leave no
        // history.
        var report = await db.ReportDefinitions.AsNoTracking().FirstOrDefaultAsync(r => r.Id == reportDefinitionId, ct)
            ?? throw new InvalidOperationException("The report is not installed.");
        var instance = await db.ExchangeInstances.AsNoTracking().FirstOrDefaultAsync(i => i.Id == instanceId, ct)
            ?? throw new InvalidOperationException("The Exchange instance does not exist.");

        var decision = await licenseGate.CanRunReportAsync(reportDefinitionId, ct);
        if (decision != ReportRunDecision.Allowed)
            throw new ReportLicenseException(UserFacingMessageFormatter.ForReportLicense(decision));
        // The attempt is recorded before anything runs, so it counts even if the script later
        // fails.
        await licenseGate.RecordDemoAttemptAsync(reportDefinitionId, ct);

        // Copied with a case-insensitive comparer so "maxresults" and "MaxResults" both match the
        // lookups below; this same copy is stored as the run's parameters.
        var args = new Dictionary<string, string>(parameters, StringComparer.OrdinalIgnoreCase);
        var run = new ReportExecution
        {
            Id = Guid.NewGuid(),
            ReportDefinitionId = report.Id,
            ExchangeInstanceId = instance.Id,
            ReportName = report.Name,
            InstanceName = instance.Name,
            ParametersJson = JsonSerializer.Serialize(args),
            Status = "Running",
            StartedUtc = DateTimeOffset.UtcNow,
        };
        // The Running row is saved before any script runs, so a long run already appears in the
        // history.
        db.ReportExecutions.Add(run);
        await db.SaveChangesAsync(ct);

        var total = Stopwatch.StartNew();
        var phase = Stopwatch.StartNew();
        var timings = new Dictionary<string, long>();
        // Each phase is timed from the previous EndPhase call, so the phases add up to about the
        // total; a failure leaves only the phases that finished.
        void EndPhase(string name) { timings[name] = phase.ElapsedMilliseconds; phase.Restart(); }
        try
        {
            List<Dictionary<string, object?>> rows;
            if (string.IsNullOrWhiteSpace(report.ScriptCiphertext))
            {
                // MaxResults "25" gives min(25, 10) = 10 rows and "3" gives 3; a missing, zero,
                // negative or non-numeric value gives 10.
                var count = int.TryParse(args.GetValueOrDefault("MaxResults"), out var max) && max > 0 ? Math.Min(max, SampleRowCount) : SampleRowCount;
                rows = ReportRowShaper.Sample(ReadColumns(report.ColumnsJson), count);
                EndPhase("Sample");
            }
            else
            {
                var key = ReportScriptProtector.ResolveKey(configuration, environment);
                var publicKeyPem = configuration["ReportScript:PublicKeyPem"]?.Trim();
                // A missing key or public key fails the run with this text, which the catch below
                // keeps because it is an InvalidOperationException.
                if (key is null || string.IsNullOrEmpty(publicKeyPem))
                    throw new InvalidOperationException("Report script protection is not configured. Re-run the installer or InstallConfig apply.");
                // A CryptographicException thrown here or later is reported only with the fixed
                // verification message in the catch below.
                var script = ReportScriptProtector.Open(report.ScriptCiphertext, report.ScriptSignature, report.ScriptHash, publicKeyPem, key);
                EndPhase("Verify");

                // Only the names the script's param() block declares are bound.
                var declared = Parser.ParseInput(script, out _, out _).ParamBlock?.Parameters
                    .Select(p => p.Name.VariablePath.UserPath).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
                // With arguments MaxResults and SelectedColumns and a script declaring only
                // $MaxResults, only MaxResults is passed; a script with no param block receives no
                // arguments.
                var bound = args.Where(a => declared.Contains(a.Key)).ToDictionary(a => a.Key, a => (object?)a.Value);
                var output = await connections.InvokeScriptAsync(instanceId, script, bound, ct);
                EndPhase("Script");
                rows = ReportRowShaper.FromOutput(output);
            }

            // Column selection applies to sample and script rows alike, after shaping.
            rows = ReportRowShaper.KeepSelected(rows, args.GetValueOrDefault("SelectedColumns"));
            run.ResultJson = JsonSerializer.Serialize(rows);
            run.RowCount = rows.Count;
            // The Shape phase covers column filtering and serializing the rows.
            EndPhase("Shape");
            run.Status = "Completed";
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation through ct, ends the run as Failed instead of
            // throwing, and the duration and timings are still saved below.
            run.Status = "Failed";
            // Only InvalidOperationException texts reach the user unchanged; other exceptions get
            // a generic text, and their detail goes to the error recorder.
            run.ErrorMessage = ex switch
            {
                CryptographicException => "The report script failed verification and was not run.",
                InvalidOperationException => ex.Message,
                _ => "The report could not be executed. See Application Errors for technical detail.",
            };
            // Uses CancellationToken.None so the error is recorded even after ct has been
            // cancelled.
            try { await errorRecorder.RecordAsync("ReportExecution.Run", ex, $"report={report.Code}, instance={instance.Name}", CancellationToken.None); }
            catch { /* the recorder must not hide the run's own result */ }
        }

        run.DurationMs = total.ElapsedMilliseconds;
        run.TimingJson = timings.Count > 0 ? JsonSerializer.Serialize(timings) : string.Empty;
        run.CompletedUtc = DateTimeOffset.UtcNow;
        // Uses CancellationToken.None so the final status is written even after ct is cancelled;
        // otherwise the row would stay Running.
        await db.SaveChangesAsync(CancellationToken.None);
        return ToDto(run, installed: report.HostMarketplaceRemovedUtc is null);
    }

    /// <summary>
    /// Counted in the database; pairs with ListForReportAsync.
    /// </summary>
    public async Task<int> CountForReportAsync(Guid reportDefinitionId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.ReportExecutions.CountAsync(e => e.ReportDefinitionId == reportDefinitionId, ct);
    }

    /// <summary>Runs of one report, newest first.</summary>
    public async Task<IReadOnlyList<ReportExecutionDto>> ListForReportAsync(Guid reportDefinitionId, CancellationToken ct = default)
        => await ListWhereAsync(e => e.ReportDefinitionId == reportDefinitionId, 1, int.MaxValue, ct);

    /// <summary>
    /// Total of all stored runs, for paging alongside ListAsync.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.ReportExecutions.CountAsync(ct);
    }

    /// <summary>All runs, newest first; page is 1-based.</summary>
    public async Task<IReadOnlyList<ReportExecutionDto>> ListAsync(int page, int pageSize, CancellationToken ct = default)
        => await ListWhereAsync(_ => true, page, pageSize, ct);

    /// <summary>
    /// Reuses the shared listing with a page size of one, so the result carries the same installed
    /// flag as list entries.
    /// </summary>
    public async Task<ReportExecutionDto?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => (await ListWhereAsync(e => e.Id == id, 1, 1, ct)).FirstOrDefault();

    /// <summary>
    /// An unknown id is ignored; the flag is written through the tracked entity.
    /// </summary>
    public async Task MarkAsSavedAsync(Guid id, bool isSaved, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var run = await db.ReportExecutions.FirstOrDefaultAsync(e => e.Id == id, ct);
        if (run is null) return;
        run.IsSaved = isSaved;
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Deletes in the database without loading the row; an unknown id deletes nothing.
        await db.ReportExecutions.Where(e => e.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>CSV of the run's rows over the given fields (all keys when none are given).</summary>
    public static string ToCsv(ReportExecutionDto execution, IReadOnlyList<string>? fields = null)
    {
        var rows = execution.GetRows();
        return ReportExportWriter.Csv(rows, ReportExportWriter.ResolveFields(rows, fields));
    }

    /// <summary>PDF table of the run's rows; empty when there is nothing to print.</summary>
    public static byte[] ToPdf(ReportExecutionDto execution, IReadOnlyList<string>? fields, string? title)
    {
        var rows = execution.GetRows();
        // Instance name, start time in UTC to the minute, and the row count stored at run time.
        var subtitle = $"{execution.InstanceName} · {execution.StartedUtc:yyyy-MM-dd HH:mm} UTC · {execution.RowCount} row(s)";
        // A null title falls back to the stored report name.
        return ReportExportWriter.Pdf(rows, ReportExportWriter.ResolveFields(rows, fields), title ?? execution.ReportName, subtitle);
    }

    // SQLite cannot ORDER BY DateTimeOffset, so runs are ordered in memory.
    private async Task<List<ReportExecutionDto>> ListWhereAsync(System.Linq.Expressions.Expression<Func<ReportExecution, bool>> filter,
        int page, int pageSize, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Every run matching the filter is loaded before paging, so the cost of one page grows
        // with the whole history.
        var runs = await db.ReportExecutions.AsNoTracking().Where(filter).ToListAsync(ct);
        // Only definitions not marked removed from this host count as installed; a run whose
        // definition was deleted is also shown as not installed.
        var installed = (await db.ReportDefinitions.AsNoTracking().Where(r => r.HostMarketplaceRemovedUtc == null)
            .Select(r => r.Id).ToListAsync(ct)).ToHashSet();
        // A page below 1 counts as page 1; page 3 with size 20 skips 40 runs and takes the next
        // 20.
        return runs.OrderByDescending(e => e.StartedUtc)
            .Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize)
            .Select(e => ToDto(e, installed.Contains(e.ReportDefinitionId)))
            .ToList();
    }

    private static List<ColumnDefinition> ReadColumns(string json)
    {
        // Web options read camelCase property names; malformed JSON gives no columns, so sample
        // rows come out as empty objects.
        try { return JsonSerializer.Deserialize<List<ColumnDefinition>>(json, JsonSerializerOptions.Web) ?? []; }
        catch (JsonException) { return []; }
    }

    private static ReportExecutionDto ToDto(ReportExecution e, bool installed) => new()
    {
        Id = e.Id,
        ReportDefinitionId = e.ReportDefinitionId,
        ExchangeInstanceId = e.ExchangeInstanceId,
        ReportName = e.ReportName,
        InstanceName = e.InstanceName,
        ParametersJson = e.ParametersJson,
        Status = e.Status,
        ErrorMessage = e.ErrorMessage,
        ResultJson = e.ResultJson,
        RowCount = e.RowCount,
        DurationMs = e.DurationMs,
        StartedUtc = e.StartedUtc,
        CompletedUtc = e.CompletedUtc,
        IsSaved = e.IsSaved,
        SavedLabel = e.SavedLabel,
        TimingJson = e.TimingJson,
        ReportInstalledOnHost = installed,
    };
}
