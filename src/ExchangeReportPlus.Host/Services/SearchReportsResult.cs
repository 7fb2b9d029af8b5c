using ExchangeReportPlus.Modules.ReportsCatalog;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Result of <see cref="IReportSearchService.SearchAsync"/> for the cmd-k modal. <see cref="Results"/>
/// is capped to the modal page size; <see cref="TotalMatches"/> reflects the full server-side hit
/// count so the footer can render "Showing N of M" when truncated.
/// </summary>
public sealed record SearchReportsResult(
    IReadOnlyList<ReportNavItemDto> Results,
    int TotalMatches);
