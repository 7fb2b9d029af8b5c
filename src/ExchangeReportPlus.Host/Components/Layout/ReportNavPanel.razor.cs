/*
 * Builds the report side-navigation menu, with Quick Access dropdowns for favorites and recently
 * viewed reports, fixed links for report history and the all-reports modal, and a debounced search
 * box with a scope toggle. OnInitializedAsync subscribes to navigation and hub events and calls
 * LoadAsync, which fetches navigation state, license status and the stored search scope, then
 * reruns the search. Typed text goes into _filterText at once but reaches _debouncedFilter only
 * after a 200 ms pause, and ApplySearch reads only the debounced value. Event handlers marshal
 * onto the renderer before touching fields, and Dispose removes every subscription added at
 * initialization.
 */
using System.Collections.Generic;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Modules.ReportsCatalog;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Layout;

/// <summary>
/// Written as a hand-built render tree, so the literal sequence numbers are what the diffing
/// algorithm uses to match frames between renders.
/// </summary>
public class ReportNavPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Null until the first LoadAsync finishes, which the render uses to show a "Loading..." row
    /// and to suppress search output and meta text.
    /// </summary>
    private ReportNavigationState? _state;
    /// <summary>
    /// Mirrors the input box on every keystroke, while _debouncedFilter lags behind it and is the
    /// only text used for searching.
    /// </summary>
    private string _filterText = string.Empty;
    private string _debouncedFilter = string.Empty;
    /// <summary>
    /// Replaced on each keystroke so only the most recent pending debounce can complete.
    /// </summary>
    private CancellationTokenSource? _filterDebounceCts;
    private bool _favoritesOpen;
    private bool _recentOpen;
    private IReadOnlyList<ReportNavItemDto> _searchResults = Array.Empty<ReportNavItemDto>();
    private int _searchTotalMatches;
    /// <summary>
    /// Starting value until LoadAsync replaces it with the stored and resolved scope, and compared
    /// literally with "OnPrem" and "ExchangeOnline" when marking the active scope button.
    /// </summary>
    private string _searchScope = "OnPrem";
    private ReportLicenseStatus? _licenseStatus;

    [Inject]
    private ViewAllReportsModalState ViewAllReportsModal { get; set; } = default!;

    [Inject]
    private IReportLicenseGate LicenseGate { get; set; } = default!;

    [Inject]
    private IReportMenuRefreshHub ReportMenuHub { get; set; } = default!;

    [Inject]
    private IReportNavigationService NavService { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<li class=\"menu-section mt-4\"><h4 class=\"menu-text\">Quick Access</h4>\r\n    <i class=\"menu-icon flaticon-more-v2\"></i></li>");
        // The loading placeholder and the dropdowns are mutually exclusive, and each dropdown is
        // omitted entirely when its list is empty.
        if (_state is null)
        {
            builder.AddMarkupContent(1, "<li class=\"menu-item\" aria-haspopup=\"true\"><span class=\"menu-link\"><span class=\"menu-text text-muted font-size-xs\">Loading...</span></span></li>");
        }
        else
        {
            if (_state.Favorites.Count > 0)
                builder.AddContent(2, RenderQuickAccessDropdown("Favorites", "/images/nav/favorites.png", _favoritesOpen, ToggleFavorites, _state.Favorites));
            if (_state.RecentlyViewed.Count > 0)
                builder.AddContent(3, RenderQuickAccessDropdown("Recently Viewed", "/images/nav/recently-viewed.png", _recentOpen, ToggleRecent, _state.RecentlyViewed));
        }

        builder.OpenElement(4, "li");
        builder.AddAttribute(5, "class", "menu-item erp-report-nav-quick");
        builder.AddAttribute(6, "aria-haspopup", "true");
        builder.OpenComponent<NavLink>(7);
        builder.AddComponentParameter(8, "class", "menu-link");
        builder.AddComponentParameter(9, "href", "/results");
        builder.AddComponentParameter(10, nameof(NavLink.ChildContent), (RenderFragment)(content =>
        {
            content.OpenComponent<NavMaskIcon>(11);
            content.AddComponentParameter(12, nameof(NavMaskIcon.Src), "/images/nav/reports-history.png");
            content.CloseComponent();
            content.AddMarkupContent(13, "\r\n        ");
            content.AddMarkupContent(14, "<span class=\"menu-text\">Reports History</span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n\r\n\r\n");
        builder.AddMarkupContent(16, "<li class=\"menu-section mt-4\"><h4 class=\"menu-text\">All Reports</h4>\r\n    <i class=\"menu-icon flaticon-more-v2\"></i></li>\r\n\r\n");

        builder.OpenElement(17, "li");
        builder.AddAttribute(18, "class", "menu-item erp-report-nav-quick");
        builder.AddAttribute(19, "aria-haspopup", "true");
        builder.OpenElement(20, "a");
        builder.AddAttribute(21, "href", "#");
        builder.AddAttribute(22, "class", "menu-link menu-link-toggle-skip");
        // preventDefault stops the "#" href from changing the URL, so the click only opens the
        // modal through OpenViewAllReports.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenViewAllReports));
        builder.AddEventPreventDefaultAttribute(24, "onclick", true);
        builder.OpenComponent<NavMaskIcon>(25);
        builder.AddComponentParameter(26, nameof(NavMaskIcon.Src), "/images/nav/all-reports.png");
        builder.CloseComponent();
        builder.AddMarkupContent(27, "\r\n        ");
        builder.AddMarkupContent(28, "<span class=\"menu-text\">View All Reports</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n\r\n");

        builder.OpenElement(30, "li");
        builder.AddAttribute(31, "class", "menu-item erp-report-nav-filter-wrap");
        builder.AddAttribute(32, "aria-haspopup", "true");
        builder.AddMarkupContent(33, "<span class=\"menu-link erp-report-nav-search-collapsed\" title=\"Search report\"><i class=\"menu-icon flaticon2-search-1\"></i></span>\r\n    ");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "px-4 py-2 erp-report-nav-search-box erp-report-nav-search-expanded");
        // The scope toggle appears only when the loaded state asks for it, and a missing state
        // counts as no toggle.
        if (_state?.ShowSearchScopeToggle ?? false)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "erp-report-nav-scope");
            builder.AddAttribute(38, "role", "group");
            builder.AddAttribute(39, "aria-label", "Search scope");

            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "erp-report-nav-scope-btn " + (_searchScope == "OnPrem" ? "erp-report-nav-scope-btn--active erp-report-nav-scope-btn--onprem" : ""));
            builder.AddAttribute(43, "title", "Search Exchange reports");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSearchScopeAsync("OnPrem")));
            builder.AddMarkupContent(45, "\r\n                    Exchange\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n                ");

            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "erp-report-nav-scope-btn " + (_searchScope == "ExchangeOnline" ? "erp-report-nav-scope-btn--active erp-report-nav-scope-btn--online" : ""));
            builder.AddAttribute(50, "title", "Search M365 reports");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSearchScopeAsync("ExchangeOnline")));
            builder.AddMarkupContent(52, "\r\n                    M365\r\n                ");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(53, "input");
        builder.AddAttribute(54, "type", "text");
        builder.AddAttribute(55, "class", "form-control form-control-sm erp-report-nav-filter");
        builder.AddAttribute(56, "placeholder", "Search report...");
        builder.AddAttribute(57, "value", _filterText);
        builder.AddAttribute(58, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFilterInput));
        builder.CloseElement();
        if (SearchMetaText != null)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "erp-report-nav-search-meta");
            builder.AddContent(61, SearchMetaText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Results are emitted as sibling ReportNavLink items after the search list item, and each
        // one gets its lock flag from the current license status.
        if (_state is not null && IsSearchActive && _searchResults.Count > 0)
        {
            foreach (var item in _searchResults)
            {
                builder.OpenComponent<ReportNavLink>(62);
                builder.AddComponentParameter(63, nameof(ReportNavLink.Item), item);
                builder.AddComponentParameter(64, nameof(ReportNavLink.IsLocked), IsReportLocked(item.Id));
                builder.CloseComponent();
            }

            // Results are capped at 10 by ApplySearch, so for 23 total matches this row reads "13
            // more — refine search".
            if (_searchTotalMatches > _searchResults.Count)
            {
                builder.OpenElement(65, "li");
                builder.AddAttribute(66, "class", "erp-report-nav-search-meta-row");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "px-4 erp-report-nav-search-meta");
                builder.AddContent(69, _searchTotalMatches - _searchResults.Count);
                builder.AddMarkupContent(70, " more — refine search\r\n            ");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Each of these subscriptions is matched by an unsubscription in Dispose, so a disposed
        // panel is not kept alive or re-rendered by these sources.
        Nav.LocationChanged += OnLocationChanged;
        ReportMenuHub.ReportsChanged += OnReportsChangedFromHub;
        ReportMenuHub.LicenseChanged += OnLicenseChanged;
        // No StateHasChanged here, because the framework renders again after OnInitializedAsync
        // completes.
        await LoadAsync();
    }

    private void OnReportsChangedFromHub()
    {
        // Hub events can be raised off the renderer's dispatcher, so InvokeAsync moves both the
        // reload and the re-render onto it.
        _ = InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    private void OnLicenseChanged()
    {
        _ = InvokeAsync(async () =>
        {
            _licenseStatus = await LicenseGate.GetStatusAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Leaving the "/reports/" area collapses both dropdowns before the reload. Exceptions are
    /// caught here so they cannot escape this async void event handler.
    /// </summary>
    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        try
        {
            if (!IsReportRoute(GetCurrentPath()))
            {
                _recentOpen = false;
                _favoritesOpen = false;
            }

            await LoadAsync();
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Order matters: the stored scope is resolved against whether on-prem and online instances
    /// exist in the freshly loaded state, and only then does ApplySearch rerun the current
    /// debounced filter. Callers are responsible for triggering a render.
    /// </summary>
    private async Task LoadAsync()
    {
        _state = await NavService.LoadAsync();
        _licenseStatus = await LicenseGate.GetStatusAsync();
        _searchScope = await NavService.GetSearchScopeAsync();
        if (_state is not null)
        {
            _searchScope = ReportNavigationService.ResolveEffectiveScope(
                _state.HasOnPremInstance,
                _state.HasExoInstance,
                _searchScope);
        }

        ApplySearch();
    }

    private async Task SetSearchScopeAsync(string scope)
    {
        // Clicking the already active scope returns early, which skips persisting the scope and
        // searching again.
        if (_searchScope == scope)
            return;

        // The field is set before persisting, so the search that follows and the button classes
        // use the new scope. The EventCallback re-renders after this task completes.
        _searchScope = scope;
        await NavService.SetSearchScopeAsync(scope);
        ApplySearch();
    }

    private void ToggleFavorites()
    {
        // Opening either dropdown closes the other, so at most one is open through these toggles.
        _favoritesOpen = !_favoritesOpen;
        if (_favoritesOpen)
            _recentOpen = false;
    }

    private void ToggleRecent()
    {
        _recentOpen = !_recentOpen;
        if (_recentOpen)
            _favoritesOpen = false;
    }

    private void OpenViewAllReports()
    {
        // Both dropdowns are collapsed while the modal opens.
        ViewAllReportsModal.Open();
        _recentOpen = false;
        _favoritesOpen = false;
    }

    private void OnFilterInput(ChangeEventArgs e)
    {
        _filterText = e.Value?.ToString() ?? string.Empty;
        // Cancelling the previous source makes its pending delay throw OperationCanceledException,
        // so typing five characters quickly leaves only the last keystroke's delay to complete.
        _filterDebounceCts?.Cancel();
        _filterDebounceCts = new CancellationTokenSource();
        var token = _filterDebounceCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // The search runs only after 200 ms without further input. It then copies the
                // latest _filterText on the renderer's dispatcher, so the value reflects any text
                // typed in between.
                await Task.Delay(200, token);
                await InvokeAsync(() =>
                {
                    _debouncedFilter = _filterText;
                    ApplySearch();
                    StateHasChanged();
                });
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    /// <summary>
    /// Recomputes the displayed results from _debouncedFilter, _state and _searchScope. With no
    /// state loaded, it clears results and the total so the render shows nothing.
    /// </summary>
    private void ApplySearch()
    {
        if (_state is null)
        {
            _searchResults = Array.Empty<ReportNavItemDto>();
            _searchTotalMatches = 0;
            return;
        }

        // At most 10 results are kept, while TotalMatches still counts every match, which drives
        // the "more" row.
        var result = ReportNavigationService.SearchReports(_debouncedFilter, _state, _searchScope, 10);
        _searchResults = result.Results;
        _searchTotalMatches = result.TotalMatches;
    }

    /// <summary>
    /// Whitespace is trimmed before comparing the length, so padding spaces do not make a search
    /// active.
    /// </summary>
    private bool IsSearchActive => _debouncedFilter.Trim().Length >= ReportNavigationService.MinSearchLength;

    /// <summary>
    /// Returns null while loading, because the loading row already covers that case, and also when
    /// results exist. Otherwise it shows the short-input hint, or the no-match message when an
    /// active search found nothing.
    /// </summary>
    private string? SearchMetaText
    {
        get
        {
            if (_state is null)
                return null;
            if (!IsSearchActive)
                return "Type at least 5 characters to search";
            if (_searchResults.Count == 0)
                return "No reports match your search";
            return null;
        }
    }

    /// <summary>
    /// A missing license status counts as unlocked, so items render as unlocked until the status
    /// loads.
    /// </summary>
    private bool IsReportLocked(Guid reportId)
        => _licenseStatus?.IsReportLocked(reportId) == true;

    /// <summary>
    /// For a base-relative URI of "reports/abc?x=1", this builds "/reports/abc?x=1" and cuts at the
    /// '?' to return "/reports/abc", so query strings never affect IsReportRoute.
    /// </summary>
    private string GetCurrentPath()
    {
        var relative = Nav.ToBaseRelativePath(Nav.Uri);
        var path = "/" + relative;
        var queryIndex = path.IndexOf('?');
        return queryIndex >= 0 ? path[..queryIndex] : path;
    }

    /// <summary>
    /// The trailing slash means a bare "/reports" path does not count as a report route.
    /// </summary>
    private static bool IsReportRoute(string path)
        => path.StartsWith("/reports/", StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        Nav.LocationChanged -= OnLocationChanged;
        ReportMenuHub.ReportsChanged -= OnReportsChangedFromHub;
        ReportMenuHub.LicenseChanged -= OnLicenseChanged;
        // Cancelling first stops any pending debounce from calling InvokeAsync on the disposed
        // component before its token source is released.
        _filterDebounceCts?.Cancel();
        _filterDebounceCts?.Dispose();
    }

    /// <summary>
    /// Builds a fragment that captures isOpen and items at the time it is called, so a toggle takes
    /// effect on the next render of the parent tree. Sequence numbers restart at zero because the
    /// fragment is its own region.
    /// </summary>
    private RenderFragment RenderQuickAccessDropdown(
        string title,
        string iconSrc,
        bool isOpen,
        Action toggle,
        IReadOnlyList<ReportNavItemDto> items) =>
        builder =>
        {
            builder.OpenElement(0, "li");
            builder.AddAttribute(1, "class", $"menu-item menu-item-submenu erp-report-nav-quick {(isOpen ? "menu-item-open" : "")}");
            builder.AddAttribute(2, "aria-haspopup", "true");

            builder.OpenElement(3, "a");
            // Together with preventDefault, this href keeps the toggle click from navigating, so
            // only the supplied toggle action runs.
            builder.AddAttribute(4, "href", "javascript:;");
            builder.AddAttribute(5, "class", "menu-link menu-toggle");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
            builder.AddEventPreventDefaultAttribute(7, "onclick", true);
            builder.OpenComponent<NavMaskIcon>(8);
            builder.AddComponentParameter(9, nameof(NavMaskIcon.Src), iconSrc);
            builder.CloseComponent();
            builder.AddMarkupContent(10, "\r\n                ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "menu-text");
            builder.AddContent(13, title);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n                <i class=\"menu-arrow\"></i>");
            builder.CloseElement();

            // Submenu items are rendered only while the dropdown is open, not hidden with CSS.
            if (isOpen)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "menu-submenu");
                builder.OpenElement(17, "ul");
                builder.AddAttribute(18, "class", "menu-subnav");

                foreach (var item in items)
                {
                    builder.OpenComponent<ReportNavLink>(19);
                    builder.AddComponentParameter(20, nameof(ReportNavLink.Item), item);
                    builder.AddComponentParameter(21, nameof(ReportNavLink.IsLocked), IsReportLocked(item.Id));
                    builder.CloseComponent();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        };
}
