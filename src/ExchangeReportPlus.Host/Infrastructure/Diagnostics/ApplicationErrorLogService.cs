/*
 * Stores rows in ApplicationErrorLogs from three sources: the logger, unhandled exceptions, and
 * exceptions that pages catch. All three go through one private AppendAsync, which flattens the
 * exception's type, stack and inner chain and stamps the current trace id. The read side pages the
 * table newest first and maps the stored Source and Severity names back through their enums. Every
 * method opens and disposes its own context from the factory, so no state is shared between calls.
 */
using System.Diagnostics;
using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Infrastructure.Diagnostics;

/// <summary>
/// Reads and writes ApplicationErrorLogs. Each call uses its own context, so a failed save elsewhere
/// in the scope is never retried here. It logs nothing itself: an Error log would come back through
/// ApplicationErrorLoggerProvider.
/// </summary>
public sealed class ApplicationErrorLogService(IDbContextFactory<ExchangeReportPlusDbContext> dbFactory) : IHandledExceptionRecorder
{
    /// <summary>
    /// Newest first. The search matches message, category, exception type, request path, stack trace
    /// and trace id (the Error page's request id).
    /// </summary>
    public async Task<(IReadOnlyList<ApplicationErrorLogListItemDto> Items, int Total)> QueryPagedAsync(
        string? search, int page, int pageSize, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var q = db.ApplicationErrorLogs.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // The same trimmed text is tried as a substring of all six columns; the ! operators
            // only silence nullability warnings.
            q = q.Where(e => e.Message.Contains(s) || e.Category.Contains(s) || e.ExceptionType!.Contains(s)
                || e.RequestPath!.Contains(s) || e.StackTrace!.Contains(s) || e.ActivityTraceId!.Contains(s));
        }

        // EF SQLite cannot ORDER BY DateTimeOffset: sort the keys in memory, then load one page.
        var keys = await q.Select(e => new { e.Id, e.OccurredUtc }).ToListAsync(ct);
        // Example: page 3 with pageSize 20 skips 40 keys and takes the next 20; a page of 0 or
        // less is read as page 1.
        var ids = keys.OrderByDescending(k => k.OccurredUtc)
            .Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize).Select(k => k.Id).ToList();
        // Loads full rows for just the ids of the requested page.
        var rows = await db.ApplicationErrorLogs.AsNoTracking().Where(e => ids.Contains(e.Id)).ToListAsync(ct);
        // The query returns those rows in no set order, so they are sorted by time again before
        // mapping.
        var items = rows.OrderByDescending(e => e.OccurredUtc)
            .Select(e => new ApplicationErrorLogListItemDto(e.Id, e.OccurredUtc, e.Operation,
                Name<ApplicationErrorSource>(e.Source), Name<ApplicationErrorSeverity>(e.Severity), e.Message, e.ExceptionType))
            .ToList();
        // Total counts every row that matches the search, not only the rows on this page.
        return (items, keys.Count);
    }

    public async Task<ApplicationErrorLogDetailDto?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var e = await db.ApplicationErrorLogs.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return e is null ? null : new ApplicationErrorLogDetailDto(e.Id, e.OccurredUtc, e.Operation,
            Name<ApplicationErrorSource>(e.Source), Name<ApplicationErrorSeverity>(e.Severity), e.Category, e.Message,
            e.ExceptionType, e.StackTrace, e.InnerException, e.ActivityTraceId, e.RequestPath, e.RequestMethod, e.UserName);
    }

    public async Task ClearAllAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Deletes all rows in one statement without loading them.
        await db.ApplicationErrorLogs.ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Critical stays Critical; every other level is stored as Error.
    /// </summary>
    public Task AppendFromLoggerAsync(LogLevel level, string category, string message, Exception? exception, CancellationToken ct = default) =>
        AppendAsync(ApplicationErrorSource.Logger,
            level == LogLevel.Critical ? ApplicationErrorSeverity.Critical : ApplicationErrorSeverity.Error,
            category, null, message, exception, null, ct);

    /// <summary>
    /// The category falls back to the exception's full type name, for example
    /// System.TimeoutException.
    /// </summary>
    public Task AppendFromExceptionAsync(Exception exception, ApplicationErrorRequestContext? requestContext = null,
        string? defaultCategory = null, CancellationToken cancellationToken = default) =>
        AppendAsync(ApplicationErrorSource.Unhandled, ApplicationErrorSeverity.Error,
            defaultCategory ?? exception.GetType().FullName!, null, exception.Message, exception, requestContext, cancellationToken);

    /// <summary>
    /// Example: message "Access denied" with context "report Mailboxes" is stored as "Access denied
    /// (report Mailboxes)". A null or empty context stores the bare message.
    /// </summary>
    public Task RecordAsync(string operation, Exception exception, string? context = null, CancellationToken ct = default) =>
        AppendAsync(ApplicationErrorSource.Handled, ApplicationErrorSeverity.Error, "HandledException", operation,
            string.IsNullOrEmpty(context) ? exception.Message : $"{exception.Message} ({context})", exception, null, ct);

    private async Task AppendAsync(ApplicationErrorSource source, ApplicationErrorSeverity severity, string category,
        string? operation, string message, Exception? ex, ApplicationErrorRequestContext? request, CancellationToken ct)
    {
        // The inner chain, outermost first, one "Type: message" a line.
        var inner = new List<string>();
        // Example: an outer exception wrapping a System.IO.IOException that wraps a
        // SocketException stores two lines, the IOException line first.
        for (var i = ex?.InnerException; i != null; i = i.InnerException)
            inner.Add($"{i.GetType().FullName}: {i.Message}");

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        db.ApplicationErrorLogs.Add(new ApplicationErrorLog
        {
            Id = Guid.NewGuid(),
            OccurredUtc = DateTimeOffset.UtcNow,
            Source = source.ToString(),
            Severity = severity.ToString(),
            Category = category,
            Operation = operation,
            Message = message,
            ExceptionType = ex?.GetType().FullName,
            StackTrace = ex?.StackTrace,
            InnerException = inner.Count == 0 ? null : string.Join(Environment.NewLine, inner),
            // Same id the Error page shows as "Request ID".
            ActivityTraceId = Activity.Current?.Id ?? request?.TraceIdentifier,
            RequestPath = request?.RequestPath,
            RequestMethod = request?.RequestMethod,
            UserName = request?.UserName
        });
        // A failed save throws to the caller; nothing here catches it.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>A stored name that no longer parses reads back as the enum's default.</summary>
    private static string Name<TEnum>(string value) where TEnum : struct, Enum =>
        (Enum.TryParse<TEnum>(value, out var v) ? v : default).ToString();
}
