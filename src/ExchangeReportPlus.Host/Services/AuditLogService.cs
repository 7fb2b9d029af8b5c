/*
 * Writes and reads an audit trail kept in the application database. Each AppendAsync call turns
 * the entry's enum values into their names and saves one row at once. The shorter overload fills
 * in a new Guid, the current UTC time and the user from the HTTP context. QueryAsync adds optional
 * filters to the database query, loads the matching rows, sorts them newest first in memory and
 * maps each row back, parsing the stored names into enums.
 */
using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// The caller-facing form of an audit row, with Action and Status as enums rather than the names
/// stored in the table.
/// </summary>
public sealed record AuditLogEntry(
    Guid           Id,
    DateTimeOffset Timestamp,
    AuditAction    Action,
    AuditStatus    Status,
    string         User,
    string         Resource,
    string         Detail,
    string?        InstanceName,
    long           DurationMs);

public sealed class AuditLogService
{
    private readonly ExchangeReportPlusDbContext _db;
    private readonly IHttpContextAccessor        _httpContextAccessor;

    public AuditLogService(ExchangeReportPlusDbContext db, IHttpContextAccessor httpContextAccessor)
    {
        _db                  = db;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task<IReadOnlyList<AuditLogEntry>> QueryAsync(
        string?            search  = null,
        AuditAction?       action  = null,
        AuditStatus?       status  = null,
        DateTimeOffset?    from    = null,
        DateTimeOffset?    to      = null,
        CancellationToken  ct      = default)
    {
        // Build query server-side — avoids materialising the full table when filters are active
        var q = _db.ApplicationAuditLogs.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // A search that is only whitespace adds no filter; otherwise the trimmed term is
            // matched as a substring of Resource, Detail or User.
            q = q.Where(e => e.Resource.Contains(s) || e.Detail.Contains(s) || e.User.Contains(s));
        }
        if (action.HasValue)
            q = q.Where(e => e.Action == action.Value.ToString());
        if (status.HasValue)
            q = q.Where(e => e.Status == status.Value.ToString());
        if (from.HasValue)
            q = q.Where(e => e.Timestamp >= from.Value);
        // Both date bounds are inclusive, so a row stamped exactly at from or to is returned.
        if (to.HasValue)
            q = q.Where(e => e.Timestamp <= to.Value);

        // Every matching row is loaded before sorting, since the order is applied in memory below.
        var rows = await q.ToListAsync(ct);

        // In-memory sort: EF SQLite cannot ORDER BY DateTimeOffset
        rows.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));

        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Convenience overload — fills User from HttpContext and generates Id / Timestamp automatically.
    /// </summary>
    public Task AppendAsync(
        AuditAction action, AuditStatus status,
        string resource, string detail,
        string? user          = null,
        string? instanceName  = null,
        long    durationMs    = 0,
        CancellationToken ct  = default) =>
        AppendAsync(new AuditLogEntry(
            Id:           Guid.NewGuid(),
            Timestamp:    DateTimeOffset.UtcNow,
            Action:       action,
            Status:       status,
            User:         user ?? ResolveCurrentUser(),
            Resource:     resource,
            Detail:       detail,
            InstanceName: instanceName,
            DurationMs:   durationMs), ct);

    private string ResolveCurrentUser()
    {
        var identity = _httpContextAccessor.HttpContext?.User.Identity;
        // With no HTTP context or an unauthenticated user the result is "Local"; an authenticated
        // identity with a null name gives "Unknown".
        return identity is { IsAuthenticated: true } ? identity.Name ?? "Unknown" : "Local";
    }

    public async Task AppendAsync(AuditLogEntry entry, CancellationToken ct = default)
    {
        _db.ApplicationAuditLogs.Add(new ApplicationAuditLog
        {
            Id           = entry.Id,
            Timestamp    = entry.Timestamp,
            Action       = entry.Action.ToString(),
            Status       = entry.Status.ToString(),
            User         = entry.User,
            Resource     = entry.Resource,
            Detail       = entry.Detail,
            InstanceName = entry.InstanceName,
            DurationMs   = entry.DurationMs
        });
        // Saving here also commits any other pending changes tracked by the same context instance.
        await _db.SaveChangesAsync(ct);
    }

    private static AuditLogEntry Map(ApplicationAuditLog e) =>
        new(
            Id:           e.Id,
            Timestamp:    e.Timestamp,
            Action:       Enum.TryParse<AuditAction>(e.Action, out var a) ? a : default,
            Status:       Enum.TryParse<AuditStatus>(e.Status, out var s) ? s : default,
            User:         e.User,
            Resource:     e.Resource,
            Detail:       e.Detail,
            InstanceName: e.InstanceName,
            DurationMs:   e.DurationMs);
}
