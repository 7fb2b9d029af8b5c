/*
 * Builds the dashboard's summary numbers in one call. Instance and report-definition totals are
 * counted in the database. Execution rows and error timestamps are loaded in full, and the time
 * windows are then applied in memory. Both "today" and the rolling windows are measured from a
 * single UTC timestamp taken at the start of the call.
 */
using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;


namespace ExchangeReportPlus.Host.Services
{
    /// <summary>
    /// Server-side aggregate query for the dashboard's at-a-glance numbers.
    /// </summary>
    public sealed class DashboardStatsService
    {
        /// <summary>
        /// Run counts and both top-five lists look back seven days; the error window below covers
        /// three days and is returned as the 72-hour count.
        /// </summary>
        private static readonly TimeSpan s_runWindow = TimeSpan.FromDays(7);
        private static readonly TimeSpan s_errorWindow = TimeSpan.FromDays(3);

        private readonly ExchangeReportPlusDbContext _db;

        public DashboardStatsService(ExchangeReportPlusDbContext db)
        {
            _db = db;
        }

        public async Task<DashboardStats> GetAsync(CancellationToken ct = default)
        {
            var now = DateTimeOffset.UtcNow;
            // This is midnight of the current UTC date, so "today" follows UTC: at 02:30 UTC it
            // spans only 2.5 hours.
            var todayStart = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero).ToUniversalTime();

            var instanceCount = await _db.ExchangeInstances.CountAsync(ct);
            var enabledInstances = await _db.ExchangeInstances.CountAsync(x => x.IsEnabled, ct);
            // Only definitions with no removal timestamp are counted.
            var reportCount = await _db.ReportDefinitions.CountAsync(r => r.HostMarketplaceRemovedUtc == null, ct);

            var windowStart = now - s_runWindow;
            var errorWindowStart = now - s_errorWindow;

            // Read the execution rows projected to only the columns the
            // aggregations need, then compute every metric from that single
            // result set.
            var all = _db.ReportExecutions
                .AsNoTracking()
                .Select(x => new { x.StartedUtc, x.Status, x.ReportName });

            // No date filter reaches the query, so every execution row is fetched and each window
            // is applied in memory.
            var allRows = await all.ToListAsync(ct);

            // todayStart is never before windowStart, so runsToday cannot exceed runs7d.
            int runsToday = allRows.Count(x => x.StartedUtc >= todayStart);
            int runs7d = allRows.Count(x => x.StartedUtc >= windowStart);
            int failures7d = allRows.Count(x => x.StartedUtc >= windowStart && x.Status == "Failed");

            // Completed runs are counted per report name, and the five highest are kept.
            // OrderByDescending is stable, so ties keep first-seen order. A list with fewer names
            // than five comes back shorter.
            var topSuccess = allRows
                .Where(x => x.StartedUtc >= windowStart && x.Status == "Completed")
                .GroupBy(x => x.ReportName)
                .Select(g => new { ReportName = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count)
                .Take(5)
                .Select(x => (x.ReportName, x.Count))
                .ToList();

            var topFailures = allRows
                .Where(x => x.StartedUtc >= windowStart && x.Status == "Failed")
                .GroupBy(x => x.ReportName)
                .Select(g => new { ReportName = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count)
                .Take(5)
                .Select(x => (x.ReportName, x.Count))
                .ToList();

            // Every error timestamp is fetched and then counted against both windows.
            var recentOccurredAt = await _db.ApplicationErrorLogs
                .AsNoTracking()
                .Select(e => e.OccurredUtc)
                .ToListAsync(ct);
            int exceptionsToday = recentOccurredAt.Count(t => t >= todayStart);
            int exceptions72h = recentOccurredAt.Count(t => t >= errorWindowStart);

            return new DashboardStats(
                instanceCount, enabledInstances, reportCount,
                runsToday, runs7d, failures7d,
                exceptionsToday, exceptions72h,
                topSuccess, topFailures);
        }
    }
}
