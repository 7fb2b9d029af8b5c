/*
 * Immutable value holding dashboard counts over several time windows, plus two lists of report
 * names paired with counts.
 */
namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record DashboardStats(
    int ExchangeInstancesTotal,
    int ExchangeInstancesEnabled,
    int InstalledReports,
    int RunsToday,
    int RunsLast7Days,
    int FailuresLast7Days,
    int ErrorsToday,
    int ErrorsLast3Days,
    IReadOnlyList<(string name, int count)> TopReports,
    IReadOnlyList<(string name, int count)> TopFailedReports);
