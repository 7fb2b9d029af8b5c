/*
 * Renders the audit log page at /audit by building its render tree by hand. The component has four
 * parts: a filter bar, a paged table of matching entries, an entry count, and a modal that shows
 * one entry in full. The filter fields are edited through bindings but take effect only in
 * ApplyFiltersAsync, which queries AuditLogService, stores the whole result list and goes back to
 * page 1. Paging only slices that stored list, so changing page or page size never queries the
 * service again. The search, reset and paging callbacks are EventCallbacks, so the component
 * re-renders after each one finishes; preset loading is a plain delegate and triggers its own
 * re-render.
 */
using System.Globalization;
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Components.Shared;
using ExchangeReportPlus.Host.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Pages;

/// <summary>
/// Routable page component whose markup is built entirely in BuildRenderTree, with no Razor
/// template.
/// </summary>
[Route("/audit")]
public class AuditLogs : ComponentBase
{
    /// <summary>
    /// Shared CSS class string for every input and select in the filter bar.
    /// </summary>
    private const string InputClass = "form-control form-control-solid form-control-sm";
    /// <summary>
    /// Format used to write and parse the date inputs with the invariant culture; it matches the
    /// yyyy-MM-dd value format of an HTML date input.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Supplied only when the page is rendered inside MainLayout; when it is absent,
    /// OnInitializedAsync skips setting the title and breadcrumbs.
    /// </summary>
    [CascadingParameter] private MainLayout? layout { get; set; }

    [Inject] private IUserPreferencesService UserPrefs { get; set; } = default!;
    /// <summary>
    /// Provides QueryAsync, the only source of the entries that the page shows.
    /// </summary>
    [Inject] private AuditLogService AuditSvc { get; set; } = default!;

    // ── Filtered data ───────────────────────────────────────────────
    private List<AuditLogEntry> filteredEntries = new();
    /// <summary>
    /// Recomputed on every render from currentPage and pageSize; for example, page 3 with size 10
    /// skips 20 entries and takes entries 21–30. A page past the end yields an empty sequence
    /// rather than an error.
    /// </summary>
    private IEnumerable<AuditLogEntry> PagedEntries => filteredEntries.Skip((currentPage - 1) * pageSize).Take(pageSize);

    // ── Filters ─────────────────────────────────────────────────────
    private string filterSearch = string.Empty;
    /// <summary>
    /// An empty string means no action filter, because Enum.TryParse fails on it and
    /// ApplyFiltersAsync then passes null.
    /// </summary>
    private string filterAction = string.Empty;
    /// <summary>
    /// Same convention as filterAction: empty means any status.
    /// </summary>
    private string filterStatus = string.Empty;
    // ── Pagination ──────────────────────────────────────────────────
    private int currentPage = 1;
    /// <summary>
    /// Default rows per page; AppPagination can change it through OnPageSizeChanged.
    /// </summary>
    private int pageSize = 10;

    // ══════════════════════════════════════════════════════════════════
    // Lifecycle
    // ══════════════════════════════════════════════════════════════════

    protected override async Task OnInitializedAsync()
    {
        // The null-conditional call makes the page work without a cascading layout, with no title
        // or breadcrumbs.
        layout?.SetPageTitle("Audit Logs", new List<BreadcrumbItem>
        {
            new("Logs", "#"),
            new("Audit Logs", "/audit", IsActive: true)
        });

        // Runs the first query with every filter empty or null, so the page opens on an unfiltered
        // list.
        await ApplyFiltersAsync();
    }

    // ══════════════════════════════════════════════════════════════════
    // Rendering
    // ══════════════════════════════════════════════════════════════════

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Browser tab title, formatted through AppBranding.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, AppBranding.PageTitle("Audit Logs"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n\r\n");

        // The filter bar component owns the search and reset buttons and preset storage; this page
        // gives it callbacks plus the filter inputs as FilterContent.
        builder.OpenComponent<AppListFilters>(4);
        builder.AddComponentParameter(5, "PageKey", "audit-logs");
        builder.AddComponentParameter(6, "OnSearch", EventCallback.Factory.Create(this, ApplyFiltersAsync));
        builder.AddComponentParameter(7, "OnReset", EventCallback.Factory.Create(this, ResetFiltersAsync));
        // GetCurrentValues and OnPresetLoaded are plain delegates rather than EventCallbacks, so
        // calling them does not re-render this component on its own.
        builder.AddComponentParameter(8, "GetCurrentValues", new Func<Dictionary<string, string>>(GetFilterValues));
        builder.AddComponentParameter(9, "OnPresetLoaded", new Action<Dictionary<string, string>>(ApplyPreset));
        builder.AddAttribute(10, "FilterContent", (RenderFragment)RenderFilterContent);
        builder.CloseComponent();
        builder.AddMarkupContent(66, "\r\n\r\n\r\n\r\n");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "card card-custom gutter-b");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "card-header");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "card-title");
        builder.OpenElement(73, "h3");
        builder.AddAttribute(74, "class", "card-label");
        builder.AddMarkupContent(75, "Audit Log\r\n                ");
        builder.OpenElement(76, "span");
        builder.AddAttribute(77, "class", "d-block text-muted pt-2 font-size-sm");
        // Shows the size of the whole filtered list, not just the current page.
        builder.AddContent(78, filteredEntries.Count);
        builder.AddContent(79, " event(s)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n    ");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "card-body p-0");
        // With no results, an empty-state message replaces the whole table, so the pagination
        // control is not rendered either.
        if (filteredEntries.Count == 0)
        {
            builder.AddMarkupContent(83, "<div class=\"text-center py-12\"><i class=\"flaticon2-open-box text-muted\" style=\"font-size:3rem;\"></i>\r\n                <div class=\"text-muted font-size-h6 font-weight-bold mt-4\">No audit records match your filters</div></div>");
        }
        else
        {
            // RenderTable writes into this same builder, and its sequence numbers 84–144 fall
            // between 83 and 145. That keeps the numbers increasing within this render tree. New
            // frames added there must stay inside that gap, or numbers must be moved.
            RenderTable(builder);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(145, "\r\n\r\n\r\n\r\n");

        builder.OpenComponent<AppModal>(146);
        builder.AddComponentParameter(147, "Title", "Audit Log Detail");
        builder.AddComponentParameter(148, "Size", "lg");
        // Opening is driven by showDetailModal; IsOpenChanged writes the modal's own close back
        // into the field so the two stay in step.
        builder.AddComponentParameter(149, "IsOpen", showDetailModal);
        builder.AddComponentParameter(150, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => showDetailModal = value));
        builder.AddAttribute(151, "BodyContent", (RenderFragment)RenderDetailBody);
        // Sequence 208 follows the detail body's 152–207, keeping the numbers unique across the
        // modal's content.
        builder.AddAttribute(208, "FooterContent", (RenderFragment)(b =>
        {
            b.OpenElement(209, "button");
            b.AddAttribute(210, "type", "button");
            b.AddAttribute(211, "class", "btn btn-light font-weight-bold");
            // Only hides the modal; selectedEntry keeps the last entry until another row is
            // opened.
            b.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDetailModal = false));
            b.AddContent(213, "Close");
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the inputs shown inside AppListFilters. Each input is bound two ways through
    /// BindConverter and CreateBinder, and SetUpdatesAttributeName tells the renderer which
    /// attribute the event updates. Editing a control changes only the field; the query waits for
    /// OnSearch.
    /// </summary>
    private void RenderFilterContent(RenderTreeBuilder b)
    {
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "col-lg-3 col-md-6 mb-3");
        b.AddMarkupContent(13, "<label class=\"font-weight-bold font-size-sm text-dark\">Search</label>\r\n            ");
        b.OpenElement(14, "input");
        b.AddAttribute(15, "type", "text");
        b.AddAttribute(16, "class", InputClass);
        b.AddAttribute(17, "placeholder", "Resource, detail, user...");
        b.AddAttribute(18, "value", BindConverter.FormatValue(filterSearch));
        // Uses oninput, so filterSearch follows every keystroke, while the select and date inputs
        // update on change.
        b.AddAttribute(19, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => filterSearch = value, filterSearch));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(20, "\r\n        ");

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "col-lg-2 col-md-6 mb-3");
        b.AddMarkupContent(23, "<label class=\"font-weight-bold font-size-sm text-dark\">Action</label>\r\n            ");
        b.OpenElement(24, "select");
        b.AddAttribute(25, "class", InputClass);
        b.AddAttribute(26, "value", BindConverter.FormatValue(filterAction));
        b.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => filterAction = value, filterAction));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(28, "option");
        // The "All" option has an empty value. Choosing it sets filterAction to an empty string,
        // which ApplyFiltersAsync turns into a null filter.
        b.AddAttribute(29, "value");
        b.AddContent(30, "All Actions");
        b.CloseElement();
        // One option per AuditAction member. ApplyFiltersAsync parses the selected string back
        // with Enum.TryParse.
        foreach (var action in Enum.GetValues<AuditAction>())
        {
            b.OpenElement(31, "option");
            b.AddAttribute(32, "value", action);
            b.AddContent(33, action);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(34, "\r\n        ");

        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "col-lg-2 col-md-6 mb-3");
        b.AddMarkupContent(37, "<label class=\"font-weight-bold font-size-sm text-dark\">Status</label>\r\n            ");
        b.OpenElement(38, "select");
        b.AddAttribute(39, "class", InputClass);
        b.AddAttribute(40, "value", BindConverter.FormatValue(filterStatus));
        b.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => filterStatus = value, filterStatus));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(42, "option");
        b.AddAttribute(43, "value");
        b.AddContent(44, "All Statuses");
        b.CloseElement();
        // Same scheme as the action list, for AuditStatus.
        foreach (var status in Enum.GetValues<AuditStatus>())
        {
            b.OpenElement(45, "option");
            b.AddAttribute(46, "value", status);
            b.AddContent(47, status);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(48, "\r\n        ");

        b.OpenElement(49, "div");
        b.AddAttribute(50, "class", "col-lg-2 col-md-6 mb-3");
        b.AddMarkupContent(51, "<label class=\"font-weight-bold font-size-sm text-dark\">From Date</label>\r\n            ");
        b.OpenElement(52, "input");
        b.AddAttribute(53, "type", "date");
        b.AddAttribute(54, "class", InputClass);
        b.AddAttribute(55, "value", BindConverter.FormatValue(filterFrom, DateFormat, CultureInfo.InvariantCulture));
        // A cleared date input binds to null, which removes that date bound from the query.
        b.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => filterFrom = value, filterFrom, DateFormat, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(57, "\r\n        ");

        b.OpenElement(58, "div");
        b.AddAttribute(59, "class", "col-lg-2 col-md-6 mb-3");
        b.AddMarkupContent(60, "<label class=\"font-weight-bold font-size-sm text-dark\">To Date</label>\r\n            ");
        b.OpenElement(61, "input");
        b.AddAttribute(62, "type", "date");
        b.AddAttribute(63, "class", InputClass);
        b.AddAttribute(64, "value", BindConverter.FormatValue(filterTo, DateFormat, CultureInfo.InvariantCulture));
        // The picked To date is a calendar day; ApplyFiltersAsync moves it forward one day before
        // querying.
        b.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => filterTo = value, filterTo, DateFormat, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Renders only the current page through PagedEntries, then the pager, which gets the full
    /// filtered count so it can work out the page total.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "table-responsive erp-table-dropdown-host");
        builder.OpenElement(86, "table");
        builder.AddAttribute(87, "class", "table table-head-custom table-vertical-center table-head-bg table-borderless mb-0");
        builder.AddMarkupContent(88, "<thead><tr><th class=\"pl-7\">Timestamp</th>\r\n                            <th>Action</th>\r\n                            <th>Status</th>\r\n                            <th>Resource</th>\r\n                            <th>Instance</th>\r\n                            <th>User</th>\r\n                            <th>Duration</th>\r\n                            <th class=\"text-right pr-7\">Details</th></tr></thead>\r\n                    ");
        builder.OpenElement(89, "tbody");
        foreach (var entry in PagedEntries)
        {
            builder.OpenElement(90, "tr");

            builder.OpenElement(91, "td");
            builder.AddAttribute(92, "class", "pl-7 py-4");
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "text-dark-75 font-weight-bold d-block font-size-sm");
            // Timestamp formatting is left to the user's preferences service.
            builder.AddContent(95, UserPrefs.FormatDateTime(entry.Timestamp));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(96, "\r\n                                ");

            builder.OpenElement(97, "td");
            builder.OpenElement(98, "span");
            // Unlisted actions fall back to label-secondary in GetActionLabelClass, so new enum
            // members still render.
            builder.AddAttribute(99, "class", "label " + GetActionLabelClass(entry.Action) + " label-inline font-weight-bold font-size-xs");
            builder.AddContent(100, entry.Action);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(101, "\r\n                                ");

            builder.OpenElement(102, "td");
            // Any status other than Success or Failed is shown as Warning.
            if (entry.Status == AuditStatus.Success)
            {
                builder.AddMarkupContent(103, "<span class=\"label label-light-success label-inline font-weight-bold\"><i class=\"flaticon2-checkmark icon-xs mr-1 text-success\"></i> Success\r\n                                        </span>");
            }
            else if (entry.Status == AuditStatus.Failed)
            {
                builder.AddMarkupContent(104, "<span class=\"label label-light-danger label-inline font-weight-bold\"><i class=\"flaticon2-cancel-music icon-xs mr-1 text-danger\"></i> Failed\r\n                                        </span>");
            }
            else
            {
                builder.AddMarkupContent(105, "<span class=\"label label-light-warning label-inline font-weight-bold\"><i class=\"flaticon2-warning icon-xs mr-1 text-warning\"></i> Warning\r\n                                        </span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n                                ");

            builder.OpenElement(107, "td");
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "text-dark-75 font-weight-bold font-size-sm");
            builder.AddContent(110, entry.Resource);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n                                ");

            builder.OpenElement(112, "td");
            // A null instance name renders as a dash so the column stays aligned.
            if (entry.InstanceName != null)
            {
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "text-muted font-size-sm");
                builder.AddContent(115, entry.InstanceName);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(116, "<span class=\"text-muted font-size-sm\">—</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(117, "\r\n                                ");

            builder.OpenElement(118, "td");
            builder.OpenElement(119, "span");
            builder.AddAttribute(120, "class", "text-dark-75 font-size-sm");
            builder.AddContent(121, entry.User);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(122, "\r\n                                ");

            builder.OpenElement(123, "td");
            builder.OpenElement(124, "span");
            builder.AddAttribute(125, "class", "text-muted font-size-sm");
            builder.AddContent(126, entry.DurationMs);
            builder.AddContent(127, " ms");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(128, "\r\n                                ");

            builder.OpenElement(129, "td");
            builder.AddAttribute(130, "class", "text-right pr-7 erp-action-cell");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "type", "button");
            builder.AddAttribute(133, "class", "btn btn-sm btn-light-primary font-weight-bold");
            // C# foreach gives each iteration its own entry variable, so each View button opens
            // its own row.
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetail(entry)));
            builder.AddMarkupContent(135, "\r\n                                        View\r\n                                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(136, "\r\n            ");

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "px-7 pb-3");
        builder.OpenComponent<AppPagination>(139);
        builder.AddComponentParameter(140, "CurrentPage", currentPage);
        builder.AddComponentParameter(141, "TotalCount", filteredEntries.Count);
        builder.AddComponentParameter(142, "PageSize", pageSize);
        // The pager reports a page number that is stored as it is; the table re-renders because
        // this is an EventCallback on this component.
        builder.AddComponentParameter(143, "OnPageChanged", EventCallback.Factory.Create<int>(this, p => currentPage = p));
        builder.AddComponentParameter(144, "OnPageSizeChanged", EventCallback.Factory.Create<int>(this, s =>
        {
            // Going back to page 1 keeps the skip offset inside the list. For example, page 3 at
            // size 10 switched to size 50 would otherwise skip 100 entries and show nothing.
            pageSize = s;
            currentPage = 1;
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Body of the detail modal. It renders nothing while selectedEntry is null, which is the case
    /// until a row's View button is first clicked.
    /// </summary>
    private void RenderDetailBody(RenderTreeBuilder b)
    {
        if (selectedEntry is null)
            return;

        b.OpenElement(152, "div");
        b.AddAttribute(153, "class", "row");

        b.OpenElement(154, "div");
        b.AddAttribute(155, "class", "col-lg-6 mb-5");
        b.AddMarkupContent(156, "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-1\">Timestamp</label>\r\n                    ");
        b.OpenElement(157, "span");
        b.AddAttribute(158, "class", "text-dark-50 font-weight-bold");
        b.AddContent(159, UserPrefs.FormatDateTime(selectedEntry.Timestamp));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(160, "\r\n                ");

        b.OpenElement(161, "div");
        b.AddAttribute(162, "class", "col-lg-3 mb-5");
        b.AddMarkupContent(163, "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-1\">Action</label>\r\n                    ");
        b.OpenElement(164, "span");
        b.AddAttribute(165, "class", "label " + GetActionLabelClass(selectedEntry.Action) + " label-inline font-weight-bold");
        b.AddContent(166, selectedEntry.Action);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(167, "\r\n                ");

        b.OpenElement(168, "div");
        b.AddAttribute(169, "class", "col-lg-3 mb-5");
        b.AddMarkupContent(170, "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-1\">Status</label>");
        // Same three-way status mapping as the table, without icons.
        if (selectedEntry.Status == AuditStatus.Success)
        {
            b.AddMarkupContent(171, "<span class=\"label label-light-success label-inline font-weight-bold\">Success</span>");
        }
        else if (selectedEntry.Status == AuditStatus.Failed)
        {
            b.AddMarkupContent(172, "<span class=\"label label-light-danger label-inline font-weight-bold\">Failed</span>");
        }
        else
        {
            b.AddMarkupContent(173, "<span class=\"label label-light-warning label-inline font-weight-bold\">Warning</span>");
        }
        b.CloseElement();
        b.AddMarkupContent(174, "\r\n                ");

        b.OpenElement(175, "div");
        b.AddAttribute(176, "class", "col-lg-6 mb-5");
        b.AddMarkupContent(177, "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-1\">Resource</label>\r\n                    ");
        b.OpenElement(178, "span");
        b.AddAttribute(179, "class", "text-dark-50 font-weight-bold");
        b.AddContent(180, selectedEntry.Resource);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(181, "\r\n                ");

        b.OpenElement(182, "div");
        b.AddAttribute(183, "class", "col-lg-6 mb-5");
        b.AddMarkupContent(184, "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-1\">User</label>\r\n                    ");
        b.OpenElement(185, "span");
        b.AddAttribute(186, "class", "text-dark-50 font-weight-bold");
        b.AddContent(187, selectedEntry.User);
        b.CloseElement();
        b.CloseElement();

        // The instance column is left out of the grid entirely when the entry has no instance
        // name.
        if (selectedEntry.InstanceName != null)
        {
            b.OpenElement(188, "div");
            b.AddAttribute(189, "class", "col-lg-6 mb-5");
            b.AddMarkupContent(190, "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-1\">Exchange Instance</label>\r\n                        ");
            b.OpenElement(191, "span");
            b.AddAttribute(192, "class", "text-dark-50 font-weight-bold");
            b.AddContent(193, selectedEntry.InstanceName);
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(194, "div");
        b.AddAttribute(195, "class", "col-lg-3 mb-5");
        b.AddMarkupContent(196, "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-1\">Duration</label>\r\n                    ");
        b.OpenElement(197, "span");
        b.AddAttribute(198, "class", "text-dark-50 font-weight-bold");
        b.AddContent(199, selectedEntry.DurationMs);
        b.AddContent(200, " ms");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(201, "\r\n                ");

        b.OpenElement(202, "div");
        b.AddAttribute(203, "class", "col-12");
        b.AddMarkupContent(204, "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-2\">Detail</label>\r\n                    ");
        b.OpenElement(205, "div");
        b.AddAttribute(206, "class", "bg-light-primary rounded p-5 font-size-sm font-weight-bold text-primary");
        // Detail is added as text content, so it is not parsed as markup.
        b.AddContent(207, selectedEntry.Detail);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    // ══════════════════════════════════════════════════════════════════
    // Filtering
    // ══════════════════════════════════════════════════════════════════

    private async Task ApplyFiltersAsync()
    {
        // An empty or unmatched string fails TryParse and becomes null, so that filter is left off
        // the query.
        AuditAction? actionFilter = Enum.TryParse<AuditAction>(filterAction, out var a) ? a : null;
        AuditStatus? statusFilter = Enum.TryParse<AuditStatus>(filterStatus, out var s) ? s : null;
        // The picked date is read as midnight at UTC offset zero, not in the browser's or server's
        // local zone.
        DateTimeOffset? fromFilter = filterFrom.HasValue
            ? new DateTimeOffset(filterFrom.Value, TimeSpan.Zero)
            : null;
        // A To Date of day D becomes midnight at the start of day D+1 at offset zero, so entries
        // from anywhere on D fall before that bound.
        DateTimeOffset? toFilter = filterTo.HasValue
            ? new DateTimeOffset(filterTo.Value.AddDays(1), TimeSpan.Zero) // Inclusive end of day
            : null;

        // The free-text search is passed as entered, including an empty string; how it is matched
        // is up to AuditLogService.
        var results = await AuditSvc.QueryAsync(filterSearch, actionFilter, statusFilter, fromFilter, toFilter);
        // Materialised once, so Count, the pager and every page slice read the same list without
        // repeating the query.
        filteredEntries = results.ToList();
        // A new result set always starts on page 1, since the old page number may exceed the new
        // page count.
        currentPage = 1;
    }

    /// <summary>
    /// Clears every filter, dates included, and re-queries. The button's EventCallback then
    /// re-renders the page.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        filterSearch = string.Empty;
        filterAction = string.Empty;
        filterStatus = string.Empty;
        filterFrom = null;
        filterTo = null;
        await ApplyFiltersAsync();
    }

    // ══════════════════════════════════════════════════════════════════
    // AppListFilters preset support
    // ══════════════════════════════════════════════════════════════════

    private Dictionary<string, string> GetFilterValues() => new()
    {
        ["search"] = filterSearch,
        ["action"] = filterAction,
        ["status"] = filterStatus,
    };

    /// <summary>
    /// Presets hold only search, action and status, so loading one leaves the From and To dates at
    /// their current values. A key missing from the dictionary resets that filter to empty, meaning
    /// no filter.
    /// </summary>
    private void ApplyPreset(Dictionary<string, string> v)
    {
        filterSearch = v.GetValueOrDefault("search", string.Empty);
        filterAction = v.GetValueOrDefault("action", string.Empty);
        filterStatus = v.GetValueOrDefault("status", string.Empty);

        // The preset callback is a synchronous Action, so the query starts through InvokeAsync on
        // the renderer's context and is not awaited. The filter fields are already set before it
        // runs; the page re-renders when the results arrive, and a query error reaches the
        // renderer as an event handler's would.
        _ = InvokeAsync(async () =>
        {
            try
            {
                await ApplyFiltersAsync();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await DispatchExceptionAsync(ex);
            }
        });
    }

    // ══════════════════════════════════════════════════════════════════
    // Detail modal
    // ══════════════════════════════════════════════════════════════════

    private AuditLogEntry? selectedEntry;
    /// <summary>
    /// Bound to AppModal's IsOpen; it is set by OpenDetail and cleared by the Close button or the
    /// modal's IsOpenChanged.
    /// </summary>
    private bool showDetailModal;

    /// <summary>
    /// Called from a row's onclick EventCallback, which re-renders the page and opens the modal
    /// with this entry.
    /// </summary>
    private void OpenDetail(AuditLogEntry entry)
    {
        selectedEntry = entry;
        showDetailModal = true;
    }

    // ══════════════════════════════════════════════════════════════════
    // Icons & helpers
    // ══════════════════════════════════════════════════════════════════

    private static string GetActionLabelClass(AuditAction action) => action switch
    {
        AuditAction.ReportRun => "label-light-primary",
        AuditAction.ReportInstalled => "label-light-success",
        AuditAction.ReportUpdated => "label-light-success",
        AuditAction.ReportUninstalled => "label-light-dark",
        AuditAction.ReportExported => "label-light-info",
        AuditAction.InstanceAdded => "label-light-success",
        AuditAction.InstanceUpdated => "label-light-success",
        AuditAction.InstanceDeleted => "label-light-danger",
        AuditAction.InstanceTested => "label-light-info",
        AuditAction.HistoryOpened => "label-light-dark",
        AuditAction.SettingsUpdated => "label-light-warning",
        AuditAction.Login => "label-light-dark",
        AuditAction.Logout => "label-light-dark",
        AuditAction.FilterSaved => "label-light-warning",
        _ => "label-secondary",
    };

    /// <summary>
    /// Nullable so that an empty date input maps to no lower bound; read by the date binding and by
    /// ApplyFiltersAsync.
    /// </summary>
    private DateTime? filterFrom;
    /// <summary>
    /// Stored as the picked calendar day; ApplyFiltersAsync adds one day before building the upper
    /// bound.
    /// </summary>
    private DateTime? filterTo;
}
