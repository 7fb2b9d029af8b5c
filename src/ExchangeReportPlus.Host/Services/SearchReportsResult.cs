using ExchangeReportPlus.Modules.ReportsCatalog;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Result of <see cref="ReportNavigationService.SearchReports"/> for the report menu search. <see cref="Results"/>
/// is capped to the requested count; <see cref="TotalMatches"/> reflects the full hit count so the
/// menu can render "N more — refine search" when truncated.
/// </summary>
public sealed record SearchReportsResult(
    IReadOnlyList<ReportNavItemDto> Results,
    int TotalMatches);
