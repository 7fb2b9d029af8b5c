/*
 * Renders a modal where the user picks an Exchange environment, then a report category, then opens
 * a report card. The component opens and closes with a shared modal state object and listens to
 * its Changed event. When the state opens, it loads navigation data and license status, settles
 * the scope and category, and re-renders. When the state closes, it drops the loaded data so the
 * next opening shows the loading message again. Category buttons and report cards come from the
 * BrowseGroups and SelectedGroup properties, which are re-evaluated from _state and _scope on
 * every access. Opening a report or navigating anywhere closes the modal, and Dispose removes both
 * event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Modules.ReportsCatalog;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace ExchangeReportPlus.Host.Components.Shared;

/// <summary>
/// Modal listing report environments, categories, and report cards.
/// </summary>
public class ViewAllReportsModal : ComponentBase, IDisposable
{
    [Inject]
    private ViewAllReportsModalState ModalState { get; set; } = default!;

    [Inject]
    private IReportLicenseGate LicenseGate { get; set; } = default!;

    [Inject]
    private IReportNavigationService NavService { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Starts as "OnPrem" and is not reset when the modal closes, so the last scope is passed back
    /// to ResolveEffectiveScope as the preferred value on the next load.
    /// </summary>
    private string _scope = "OnPrem";
    /// <summary>
    /// Null means not loaded yet or cleared on close; the body then shows only the loading message.
    /// </summary>
    private ReportNavigationState? _state;
    /// <summary>
    /// While null, IsReportLocked treats every report as unlocked.
    /// </summary>
    private ReportLicenseStatus? _licenseStatus;
    /// <summary>
    /// Looked up ignoring case when SelectedGroup resolves the group, and null when the current
    /// scope has no groups.
    /// </summary>
    private string? _selectedCategory;

    /// <summary>
    /// The body shows one of three states: loading (no _state), no configured instance (neither
    /// flag set), or the scope tabs, category list and report cards.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AppModal>(0);
        __builder.AddComponentParameter(1, "IsOpen", ModalState.IsOpen);
        __builder.AddComponentParameter(
            2,
            "IsOpenChanged",
            EventCallback.Factory.Create<bool>(
                    this,
                    OnIsOpenChanged));
        __builder.AddComponentParameter(3, "Title", "View All Reports");
        __builder.AddComponentParameter(4, "Size", "xl");
        __builder.AddComponentParameter(5, "BodyClass", "erp-modal-body--view-all-reports");
        __builder.AddComponentParameter(6, "CloseOnBackdrop", true);
        __builder.AddAttribute(7, "BodyContent", (RenderFragment)(__builder2 =>
        {
			if (_state is null)
			{
                __builder2.AddMarkupContent(8, "<div class=\"text-center text-muted py-10\">Loading reports…</div>");
            }
            else if (!_state.HasOnPremInstance && !_state.HasExoInstance)
            {
                __builder2.AddMarkupContent(9, "<div class=\"text-center text-muted py-10\">\r\n                Configure an Exchange instance to browse reports.\r\n            </div>");
            }
            else
            {
                // Each tab is disabled when its instance is missing; SetScope repeats that check,
                // so the click handler does not rely on the disabled attribute alone.
                if (ShowScopeTabs)
                {
                    __builder2.OpenElement(10, "div");
                    __builder2.AddAttribute(11, "class", "erp-view-all-reports-scope mb-4");
                    __builder2.AddAttribute(12, "role", "group");
                    __builder2.AddAttribute(13, "aria-label", "Report environment");
                    __builder2.OpenElement(14, "button");
                    __builder2.AddAttribute(15, "type", "button");
                    __builder2.AddAttribute(16, "class", "erp-report-nav-scope-btn " + (_scope == "OnPrem" ? "erp-report-nav-scope-btn--active erp-report-nav-scope-btn--onprem" : ""));
                    __builder2.AddAttribute(17, "disabled", !_state.HasOnPremInstance);
                    __builder2.AddAttribute<MouseEventArgs>(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        SetScope("OnPrem");
                    }));
                    __builder2.AddMarkupContent(19, "\r\n                        Exchange Server\r\n                    ");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(20, "\r\n                    ");
                    __builder2.OpenElement(21, "button");
                    __builder2.AddAttribute(22, "type", "button");
                    __builder2.AddAttribute(23, "class", "erp-report-nav-scope-btn " + (_scope == "ExchangeOnline" ? "erp-report-nav-scope-btn--active erp-report-nav-scope-btn--online" : ""));
                    __builder2.AddAttribute(24, "disabled", !_state.HasExoInstance);
                    __builder2.AddAttribute<MouseEventArgs>(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        SetScope("ExchangeOnline");
                    }));
                    __builder2.AddMarkupContent(26, "\r\n                        Exchange Online\r\n                    ");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(27, "div");
				__builder2.AddAttribute(28, "class", "erp-view-all-reports-body");
				// BrowseGroups calls GetBrowseGroups on each access, so this render asks for the
				// groups once here and again in the loop below.
				if (BrowseGroups.Count == 0)
				{
                    __builder2.AddMarkupContent(29, "<div class=\"text-muted py-8 px-4\">No reports available for this environment.</div>");
                }
				else
				{
                    __builder2.OpenElement(30, "nav");
					__builder2.AddAttribute(31, "class", "erp-view-all-reports-categories");
					__builder2.AddAttribute(32, "aria-label", "Report categories");
					foreach (var group in BrowseGroups)
					{
						__builder2.OpenElement(33, "button");
						__builder2.AddAttribute(34, "type", "button");
						__builder2.AddAttribute(35, "class", "erp-view-all-reports-category " + (_selectedCategory == group.SubCategory ? "erp-view-all-reports-category--active" : ""));
						// The lambda captures this iteration's group, so each button selects its
						// own SubCategory.
						__builder2.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(group.SubCategory)));
						__builder2.AddContent(37, group.SubCategory);
						__builder2.CloseElement();
					}
					__builder2.CloseElement();
					__builder2.OpenElement(38, "div");
					__builder2.AddAttribute(39, "class", "erp-view-all-reports-list");
					// SelectedGroup is null when no category is selected or the stored name
					// matches no group in the current scope.
					if (SelectedGroup is null || SelectedGroup.Reports.Count == 0)
					{
                        __builder2.AddMarkupContent(40, "<div class=\"text-muted py-8 px-4\">No reports in this category.</div>");
                    }
					else
					{
						foreach (var report in SelectedGroup.Reports)
						{
							// Computed once per card so the lock icon and the disabled Open button
							// always agree.
							var isLocked = IsReportLocked(report.Id);
							__builder2.OpenElement(41, "div");
							__builder2.AddAttribute(42, "class", "erp-view-all-reports-card");
							__builder2.OpenElement(43, "div");
							__builder2.AddAttribute(44, "class", "erp-view-all-reports-card-text");
							__builder2.OpenElement(45, "div");
							__builder2.AddAttribute(46, "class", "font-weight-bold text-dark");
							if (isLocked)
							{
                                __builder2.AddMarkupContent(47, "<i class=\"la la-lock text-muted mr-1\" title=\"Report locked\"></i>");
                            }
							__builder2.AddContent(48, report.Name);
							__builder2.CloseElement();
							if (!string.IsNullOrWhiteSpace(report.Description))
							{
								__builder2.OpenElement(49, "div");
								__builder2.AddAttribute(50, "class", "text-muted font-size-sm mt-1");
								__builder2.AddContent(51, report.Description);
								__builder2.CloseElement();
                            }
							__builder2.CloseElement();
							__builder2.AddMarkupContent(52, "\r\n                                    ");
							__builder2.OpenElement(53, "button");
							__builder2.AddAttribute(54, "type", "button");
							__builder2.AddAttribute(55, "class", "btn btn-sm btn-primary font-weight-bold flex-shrink-0");
							__builder2.AddAttribute(56, "disabled", isLocked);
							// OpenReportAsync checks the lock again before doing anything.
							__builder2.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenReportAsync(report)));
							__builder2.AddMarkupContent(58, "\r\n                                        Open\r\n                                    ");
							__builder2.CloseElement();
							__builder2.CloseElement();
                        }
					}
					__builder2.CloseElement();
                }
				__builder2.CloseElement();
            }
        }));
        // The footer Close button goes through CloseAsync, which closes the shared state just like
        // the backdrop and the modal's own close.
        __builder.AddAttribute(59, "FooterContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(60, "button");
            __builder2.AddAttribute(61, "type", "button");
            __builder2.AddAttribute(62, "class", "btn btn-light font-weight-bold");
            __builder2.AddAttribute<MouseEventArgs>(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            __builder2.AddContent(64, "Close");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// False until data has loaded, so no tabs appear while loading.
    /// </summary>
    private bool ShowScopeTabs => _state?.ShowSearchScopeToggle ?? false;

    /// <summary>
    /// Empty before loading; otherwise the groups for the current scope, recomputed on every
    /// access.
    /// </summary>
    private IReadOnlyList<ReportMenuGroupDto> BrowseGroups =>
        _state is null
            ? Array.Empty<ReportMenuGroupDto>()
            : ReportNavigationService.GetBrowseGroups(_state, _scope);

    private ReportMenuGroupDto? SelectedGroup =>
        BrowseGroups.FirstOrDefault(g =>
            string.Equals(g.SubCategory, _selectedCategory, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A missing license status counts as unlocked rather than locked.
    /// </summary>
    private bool IsReportLocked(Guid reportId) =>
        _licenseStatus?.IsReportLocked(reportId) ?? false;

    /// <summary>
    /// Subscriptions are removed again in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        ModalState.Changed += OnModalStateChanged;
        Nav.LocationChanged += OnLocationChanged;
    }

    /// <summary>
    /// InvokeAsync runs the work on the component's dispatcher, since Changed may be raised from
    /// elsewhere; the task is discarded so the handler returns at once. StateHasChanged runs after
    /// both branches so opening shows the loaded data and closing shows the cleared state.
    /// </summary>
    private void OnModalStateChanged()
    {
        _ = InvokeAsync(async () =>
        {
            if (ModalState.IsOpen)
            {
                await LoadDataAsync();
            }
            else
            {
                _state = null;
            }

            StateHasChanged();
        });
    }

    /// <summary>
    /// Any navigation while the modal is open, including one started by OpenReportAsync, closes it.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        if (ModalState.IsOpen)
        {
            ModalState.Close();
        }
    }

    /// <summary>
    /// Order matters: _state must exist before ResolveEffectiveScope reads its instance flags, and
    /// the category can only be checked once the scope that picks BrowseGroups is settled.
    /// </summary>
    private async Task LoadDataAsync()
    {
        _state = await NavService.LoadAsync();
        _licenseStatus = await LicenseGate.GetStatusAsync();
        _scope = ReportNavigationService.ResolveEffectiveScope(
            _state.HasOnPremInstance,
            _state.HasExoInstance,
            _scope);
        EnsureCategorySelected();
    }

    /// <summary>
    /// Clicks that arrive before loading, or that target an environment without an instance, are
    /// ignored. A real switch clears the category so the first group of the new scope becomes
    /// selected.
    /// </summary>
    private void SetScope(string scope)
    {
        if (_state is null)
        {
            return;
        }

        if (scope == "OnPrem" && !_state.HasOnPremInstance)
        {
            return;
        }

        if (scope == "ExchangeOnline" && !_state.HasExoInstance)
        {
            return;
        }

        _scope = scope;
        _selectedCategory = null;
        EnsureCategorySelected();
    }

    /// <summary>
    /// Not validated; a name absent from the current groups leaves SelectedGroup null and shows the
    /// "No reports in this category" message.
    /// </summary>
    private void SelectCategory(string category)
    {
        _selectedCategory = category;
    }

    /// <summary>
    /// Keeps a still-valid selection and otherwise falls back to the first group. For example, with
    /// groups "Mailboxes" and "Security", a selected "mailboxes" is kept because the match ignores
    /// case, while "Archive" becomes "Mailboxes".
    /// </summary>
    private void EnsureCategorySelected()
    {
        if (BrowseGroups.Count == 0)
        {
            _selectedCategory = null;
            return;
        }

        if (_selectedCategory is not null && BrowseGroups.Any(g =>
                string.Equals(g.SubCategory, _selectedCategory, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _selectedCategory = BrowseGroups[0].SubCategory;
    }

    /// <summary>
    /// The visit is recorded and awaited before the modal closes and the browser navigates to the
    /// report's Url; a locked report does nothing.
    /// </summary>
    private async Task OpenReportAsync(ReportNavItemDto report)
    {
        if (IsReportLocked(report.Id))
        {
            return;
        }

        await NavService.RecordVisitAsync(report.Id);
        ModalState.Close();
        Nav.NavigateTo(report.Url);
    }

    /// <summary>
    /// AppModal reports its open state through this callback; only closing is passed on, because
    /// opening is driven by ModalState alone.
    /// </summary>
    private Task OnIsOpenChanged(bool isOpen)
    {
        if (!isOpen)
        {
            ModalState.Close();
        }

        return Task.CompletedTask;
    }

    private Task CloseAsync()
    {
        ModalState.Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribes from the shared modal state and NavigationManager so the handlers stop running
    /// after the component is removed.
    /// </summary>
    public void Dispose()
    {
        ModalState.Changed -= OnModalStateChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
