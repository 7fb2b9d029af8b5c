using ExchangeReportPlus.Modules.ReportsCatalog;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Shell-lifetime cache of the report navigation surface (My Reports, instance indicators,
/// favorites, recently viewed). Held across render-mode re-instantiations of MainLayout so the
/// shell does not need to re-query the database on every page navigation. Hub-side refreshes
/// live on <see cref="IReportMenuRefreshHub"/>.
/// </summary>
public sealed record ReportNavigationState(
    IReadOnlyList<ReportNavItemDto> AvailableReports,
    bool HasOnPremInstance,
    bool HasExoInstance,
    IReadOnlyList<ReportNavItemDto> Favorites,
    IReadOnlyList<ReportNavItemDto> RecentlyViewed,
    IReadOnlySet<Guid> FavoriteIds)
{
    /// <summary>
    /// The scope toggle only appears when both on-premises and Exchange Online instances are
    /// configured; with either one alone there is nothing to switch between, so the toggle stays
    /// hidden.
    /// </summary>
    public bool ShowSearchScopeToggle => HasOnPremInstance && HasExoInstance;
}
