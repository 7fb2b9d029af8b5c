/*
 * Shows the stored report executions as a filterable, paged list and lets the user inspect, export
 * or delete each one. On first initialization the executions returned by the execution service are
 * held in all, ApplyFilters narrows them into filtered, and PagedItems slices filtered into pages
 * of twenty for the table. Opening a row fetches its report definition so the detail modal can
 * label, type and sort the result columns; the same column resolution drives CSV and PDF export,
 * which hand base64 data to a browser function for download. Deletion goes through a confirmation
 * modal that stores the chosen id, then deletes it and reloads the list.
 */
using ExchangeReportPlus.Host.Components.Shared;
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Modules.ReportsExecution;
using ExchangeReportPlus.Modules.ReportsCatalog;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Pages;

/// <summary>
/// Routable page at /results; it takes no route parameters, so every visit starts from the field
/// defaults below and reloads the list in OnInitializedAsync.
/// </summary>
[Route("/results")]
public class Results : ComponentBase
{
    /// <summary>
    /// Formats timestamps and ISO-looking cell values for display in the table, the detail modal
    /// and the delete prompt.
    /// </summary>
    [Inject] private IUserPreferencesService UserPrefs { get; set; } = null!;
    /// <summary>
    /// Used only to call the browser-side downloadBase64File function from the two export methods.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Looked up when a detail view opens, to get the column definitions of the execution's report.
    /// </summary>
    [Inject] private ReportsCatalogService CatalogService { get; set; } = null!;
    /// <summary>
    /// Supplies the execution list and its count, deletes records, and provides the static CSV and
    /// PDF builders used by the exports.
    /// </summary>
    [Inject] private ReportExecutionService ExecutionService { get; set; } = null!;

    /// <summary>
    /// Can be null when no layout cascades a value, hence the null-conditional call when the page
    /// title is set.
    /// </summary>
    [CascadingParameter] private MainLayout? layout { get; set; }

    /// <summary>
    /// Rows per page of the history table; both PagedItems and the pager text and buttons derive
    /// their numbers from it.
    /// </summary>
    private const int pageSize = 20;

    /// <summary>
    /// Every execution from the last load; the filters read from this list and never modify it.
    /// </summary>
    private List<ReportExecutionDto> all = new List<ReportExecutionDto>();
    /// <summary>
    /// The subset of all that passed the filters the last time ApplyFilters ran; the header count,
    /// the pager and PagedItems all read it.
    /// </summary>
    private List<ReportExecutionDto> filtered = new List<ReportExecutionDto>();
    /// <summary>
    /// Filter text fields; an empty string means that filter is off. Typing only updates them, and
    /// the list changes when ApplyFilters runs.
    /// </summary>
    private string filterReport = string.Empty;
    private string filterInstance = string.Empty;
    private string filterStatus = string.Empty;
    /// <summary>
    /// One-based page index into filtered; ApplyFilters puts it back to 1 after every refilter.
    /// </summary>
    private int currentPage = 1;
    /// <summary>
    /// Starts true so the first render, before the load finishes, shows the spinner rather than the
    /// empty-list message.
    /// </summary>
    private bool isLoading = true;

    /// <summary>
    /// The execution shown in the detail modal; the modal is rendered only while this is non-null.
    /// </summary>
    private ReportExecutionDto? detailExecution;
    /// <summary>
    /// Column definitions from the opened execution's report; an empty list makes GetDetailColumns
    /// fall back to the keys of the first data row.
    /// </summary>
    private List<ColumnDefinition> detailColumns = new List<ColumnDefinition>();
    /// <summary>
    /// Field currently sorted in the detail modal; an empty string means rows stay in their stored
    /// order.
    /// </summary>
    private string detailSortField = string.Empty;
    private bool detailSortAsc = true;

    /// <summary>
    /// Drives the IsOpen parameter of the delete modal; deleteConfirmId holds the execution that
    /// the Delete button will remove.
    /// </summary>
    private bool showDeleteConfirm;
    private Guid deleteConfirmId;

    /// <summary>
    /// Builds the whole page on every render: the page title, the filter panel, the history card
    /// with spinner, empty message or table, the optional detail modal and the delete modal. Each
    /// frame carries a fixed sequence number that Blazor uses to match frames between renders, so
    /// frames inside loops reuse the same numbers for each item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => {
            // AppBranding.PageTitle receives the plain page name and its result becomes the
            // browser tab text.
            __builder2.AddContent(2, AppBranding.PageTitle("Reports History"));
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n\r\n");
        __builder.OpenComponent<AppListFilters>(4);
        __builder.AddComponentParameter(5, "EnableSavedFilters", false);
        // Search runs ApplyFilters over the already loaded list and Reset clears the three filter
        // fields first; neither reloads from the service. Saved filters are turned off for this
        // page.
        __builder.AddComponentParameter(6, "OnSearch", EventCallback.Factory.Create(this, ApplyFilters));
        __builder.AddComponentParameter(7, "OnReset", EventCallback.Factory.Create(this, ResetFilters));
        __builder.AddAttribute(8, "FilterContent", (RenderFragment)((__builder2) => {
            __builder2.OpenElement(9, "div");
            __builder2.AddAttribute(10, "class", "col-lg-4 col-md-6 mb-3");
            __builder2.AddMarkupContent(11, "<label class=\"font-weight-bold font-size-sm text-dark\">Report</label>\r\n            ");
            __builder2.OpenElement(12, "input");
            __builder2.AddAttribute(13, "type", "text");
            __builder2.AddAttribute(14, "class", "form-control form-control-solid form-control-sm");
            __builder2.AddAttribute(15, "placeholder", "Filter by report...");
            __builder2.AddAttribute(16, "value", BindConverter.FormatValue(filterReport));
            // The binder writes each keystroke into filterReport without refiltering, so the table
            // only changes once search is triggered.
            __builder2.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => filterReport = value, filterReport));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(18, "\r\n        ");
            __builder2.OpenElement(19, "div");
            __builder2.AddAttribute(20, "class", "col-lg-4 col-md-6 mb-3");
            __builder2.AddMarkupContent(21, "<label class=\"font-weight-bold font-size-sm text-dark\">Exchange Instance</label>\r\n            ");
            __builder2.OpenElement(22, "input");
            __builder2.AddAttribute(23, "type", "text");
            __builder2.AddAttribute(24, "class", "form-control form-control-solid form-control-sm");
            __builder2.AddAttribute(25, "placeholder", "Filter by exchange instance...");
            __builder2.AddAttribute(26, "value", BindConverter.FormatValue(filterInstance));
            __builder2.AddAttribute(27, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => filterInstance = value, filterInstance));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(28, "\r\n        ");
            __builder2.OpenElement(29, "div");
            __builder2.AddAttribute(30, "class", "col-lg-3 col-md-6 mb-3");
            __builder2.AddMarkupContent(31, "<label class=\"font-weight-bold font-size-sm text-dark\">Status</label>\r\n            ");
            __builder2.OpenElement(32, "select");
            __builder2.AddAttribute(33, "class", "form-control form-control-solid form-control-sm");
            __builder2.AddAttribute(34, "value", BindConverter.FormatValue(filterStatus));
            // The All option has an empty value, which ApplyFilters treats as no status filter;
            // the other options must match the stored Status text exactly.
            __builder2.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => filterStatus = value, filterStatus));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.OpenElement(36, "option");
            __builder2.AddAttribute(37, "value");
            __builder2.AddContent(38, "All");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(39, "\r\n                ");
            __builder2.OpenElement(40, "option");
            __builder2.AddAttribute(41, "value", "Completed");
            __builder2.AddContent(42, "Completed");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(43, "\r\n                ");
            __builder2.OpenElement(44, "option");
            __builder2.AddAttribute(45, "value", "Failed");
            __builder2.AddContent(46, "Failed");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(47, "\r\n                ");
            __builder2.OpenElement(48, "option");
            __builder2.AddAttribute(49, "value", "Running");
            __builder2.AddContent(50, "Running");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(51, "\r\n\r\n\r\n\r\n");
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "card card-custom gutter-b");
        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "card-header");
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "card-title");
        __builder.OpenElement(58, "h3");
        __builder.AddAttribute(59, "class", "card-label");
        __builder.AddMarkupContent(60, "Reports History\r\n                ");
        __builder.OpenElement(61, "small");
        __builder.AddAttribute(62, "class", "text-muted ml-2");
        // Counts the filtered records, not all loaded ones, so the number follows the active
        // filters.
        __builder.AddContent(63, filtered.Count);
        __builder.AddContent(64, " record(s)");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n    ");
        __builder.OpenElement(66, "div");
        __builder.AddAttribute(67, "class", "card-body p-0");
        // Loading wins over the other states, so during a reload after a delete the table is
        // replaced by the spinner.
        if (isLoading)
        {
            __builder.AddMarkupContent(68, "<div class=\"text-center py-10\"><span class=\"spinner-border text-primary\" role=\"status\"><span class=\"sr-only\">Loading...</span></span></div>");
        }
        else if (filtered.Count == 0)
        {
            __builder.AddMarkupContent(69, "<div class=\"text-center py-12\"><i class=\"flaticon2-document text-muted\" style=\"font-size:3rem;\"></i>\r\n                <div class=\"text-muted font-weight-bold mt-4\">No executions found.</div>\r\n                <div class=\"text-muted font-size-sm mt-2\">Run a report from the sidebar to see its history here.</div></div>");
        }
        else
        {
            __builder.OpenElement(70, "div");
            __builder.AddAttribute(71, "class", "table-responsive");
            __builder.OpenElement(72, "table");
            __builder.AddAttribute(73, "class", "table table-head-custom table-vertical-center table-head-bg table-borderless mb-0");
            __builder.AddMarkupContent(74, "<thead><tr><th class=\"pl-7 text-muted font-weight-bolder font-size-sm\">Report</th>\r\n                            <th class=\"text-muted font-weight-bolder font-size-sm\">Exchange Instance</th>\r\n                            <th class=\"text-muted font-weight-bolder font-size-sm\">Status</th>\r\n                            <th class=\"text-muted font-weight-bolder font-size-sm\">Rows</th>\r\n                            <th class=\"text-muted font-weight-bolder font-size-sm\">Duration</th>\r\n                            <th class=\"text-muted font-weight-bolder font-size-sm\">Started</th>\r\n                            <th class=\"text-right pr-7 text-muted font-weight-bolder font-size-sm\">Actions</th></tr></thead>\r\n                    ");
            __builder.OpenElement(75, "tbody");
            // Only the current page of filtered is rendered; rows outside it produce no markup.
            foreach (var ex in PagedItems)
            {
                // When the report is no longer installed on the host, every action button in the
                // row is still shown but disabled, and a marker follows the report name.
                var hostUninstalled = !ex.ReportInstalledOnHost;
                __builder.OpenElement(76, "tr");
                __builder.OpenElement(77, "td");
                __builder.AddAttribute(78, "class", "pl-7");
                __builder.OpenElement(79, "span");
                __builder.AddAttribute(80, "class", "font-weight-bolder text-dark");
                __builder.AddContent(81, ex.ReportName);
                __builder.CloseElement();
                if (hostUninstalled)
                {
                    __builder.AddMarkupContent(82, "<span class=\"label label-light-dark label-inline font-weight-bold font-size-xs ml-2\">[Uninstalled]</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(83, "\r\n                                ");
                __builder.OpenElement(84, "td");
                __builder.OpenElement(85, "span");
                __builder.AddAttribute(86, "class", "text-dark-75 font-size-sm");
                __builder.AddContent(87, ex.InstanceName);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(88, "\r\n                                ");
                __builder.OpenElement(89, "td");
                // Known statuses get a colour; any other text, including an empty status, falls
                // through to the warning style.
                var badgeClass = ex.Status switch
                {
                    "Completed" => "label-light-success",
                    "Failed" => "label-light-danger",
                    "Running" => "label-light-info",
                    _ => "label-light-warning"
                };
                __builder.OpenElement(90, "span");
                __builder.AddAttribute(91, "class", "label " + badgeClass + " label-inline font-weight-bold");
                __builder.AddContent(92, ex.Status);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(93, "\r\n                                ");
                __builder.OpenElement(94, "td");
                __builder.OpenElement(95, "span");
                __builder.AddAttribute(96, "class", "text-dark-75");
                __builder.AddContent(97, ex.RowCount);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(98, "\r\n                                ");
                __builder.OpenElement(99, "td");
                __builder.OpenElement(100, "span");
                __builder.AddAttribute(101, "class", "text-muted font-size-sm");
                __builder.AddContent(102, ex.DurationLabel);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(103, "\r\n                                ");
                __builder.OpenElement(104, "td");
                __builder.OpenElement(105, "span");
                __builder.AddAttribute(106, "class", "text-dark-75 font-size-sm");
                // StartedUtc is passed as stored and UserPrefs decides how it is shown to this
                // user.
                __builder.AddContent(107, UserPrefs.FormatDateTime(ex.StartedUtc));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(108, "\r\n                                ");
                __builder.OpenElement(109, "td");
                __builder.AddAttribute(110, "class", "pr-7 text-right");
                __builder.OpenElement(111, "div");
                __builder.AddAttribute(112, "class", "d-flex justify-content-end");
                // View and export appear only for completed runs that produced at least one row;
                // failed, running or empty runs offer Delete alone.
                if (ex.Status == "Completed" && ex.RowCount > 0)
                {
                    __builder.OpenElement(113, "button");
                    __builder.AddAttribute(114, "class", "btn btn-sm btn-icon btn-light btn-hover-success mr-1");
                    __builder.AddAttribute(115, "title", "View Results");
                    __builder.AddAttribute(116, "disabled", hostUninstalled);
                    // Each lambda captures its own loop item, so the button opens the execution of
                    // its own row even after paging.
                    __builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetailAsync(ex)));
                    __builder.AddMarkupContent(118, "<i class=\"la la-table icon-lg\"></i>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(119, "\r\n                                            ");
                    __builder.OpenElement(120, "button");
                    __builder.AddAttribute(121, "class", "btn btn-sm btn-icon btn-light btn-hover-primary mr-1");
                    __builder.AddAttribute(122, "title", "Export CSV");
                    __builder.AddAttribute(123, "disabled", hostUninstalled);
                    __builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportCsv(ex)));
                    __builder.AddMarkupContent(125, "<i class=\"la la-file-csv icon-lg\"></i>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(126, "\r\n                                            ");
                    __builder.OpenElement(127, "button");
                    __builder.AddAttribute(128, "class", "btn btn-sm btn-icon btn-light btn-hover-danger mr-1");
                    __builder.AddAttribute(129, "title", "Export PDF");
                    __builder.AddAttribute(130, "disabled", hostUninstalled);
                    __builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportPdf(ex)));
                    __builder.AddMarkupContent(132, "<i class=\"la la-file-pdf-o icon-lg\"></i>");
                    __builder.CloseElement();
                }
                __builder.OpenElement(133, "button");
                __builder.AddAttribute(134, "class", "btn btn-sm btn-icon btn-light btn-hover-danger");
                __builder.AddAttribute(135, "title", "Delete");
                __builder.AddAttribute(136, "disabled", hostUninstalled);
                __builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDeleteConfirm(ex)));
                __builder.AddMarkupContent(138, "<i class=\"la la-trash icon-lg\"></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The pager appears only when there is more than one page; with exactly twenty records
            // nothing is shown.
            if (filtered.Count > pageSize)
            {
                __builder.OpenElement(139, "div");
                __builder.AddAttribute(140, "class", "d-flex align-items-center justify-content-between px-7 py-4");
                __builder.OpenElement(141, "div");
                __builder.AddAttribute(142, "class", "text-muted font-size-sm");
                __builder.AddMarkupContent(143, "\r\n                        Showing ");
                // For 45 filtered records on page 3 this reads 41–45 of 45: the start is (3 − 1) ×
                // 20 + 1 = 41 and the end is capped at the record count.
                __builder.AddContent(144, (currentPage - 1) * pageSize + 1);
                __builder.AddMarkupContent(145, "–");
                __builder.AddContent(146, Math.Min(currentPage * pageSize, filtered.Count));
                __builder.AddMarkupContent(147, "\r\n                        of ");
                __builder.AddContent(148, filtered.Count);
                __builder.CloseElement();
                __builder.AddMarkupContent(149, "\r\n                    ");
                __builder.OpenElement(150, "div");
                __builder.AddAttribute(151, "class", "d-flex");
                __builder.OpenElement(152, "button");
                __builder.AddAttribute(153, "class", "btn btn-sm btn-light mr-1");
                __builder.AddAttribute(154, "disabled", currentPage == 1);
                // Disabled on page 1, so clicks cannot push currentPage below 1.
                __builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => currentPage--));
                __builder.AddMarkupContent(156, "<i class=\"la la-angle-left\"></i>");
                __builder.CloseElement();
                __builder.AddMarkupContent(157, "\r\n                        ");
                __builder.OpenElement(158, "button");
                __builder.AddAttribute(159, "class", "btn btn-sm btn-light");
                // Disabled once the current page reaches the end: with 45 records, page 3 gives 3
                // × 20 = 60 ≥ 45.
                __builder.AddAttribute(160, "disabled", currentPage * pageSize >= filtered.Count);
                __builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => currentPage++));
                __builder.AddMarkupContent(162, "<i class=\"la la-angle-right\"></i>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        // The detail modal is plain markup inside this component, shown by the d-block class while
        // detailExecution is set; it needs no script to open or close.
        if (detailExecution is not null)
        {
            __builder.OpenElement(163, "div");
            __builder.AddAttribute(164, "class", "modal fade show d-block");
            __builder.AddAttribute(165, "tabindex", "-1");
            __builder.AddAttribute(166, "style", "background:rgba(0,0,0,0.45);");
            __builder.OpenElement(167, "div");
            __builder.AddAttribute(168, "class", "modal-dialog modal-xl modal-dialog-scrollable");
            __builder.OpenElement(169, "div");
            __builder.AddAttribute(170, "class", "modal-content");
            __builder.OpenElement(171, "div");
            __builder.AddAttribute(172, "class", "modal-header");
            __builder.OpenElement(173, "h5");
            __builder.AddAttribute(174, "class", "modal-title font-weight-bolder");
            __builder.AddMarkupContent(175, "<i class=\"flaticon2-chart text-primary mr-2\"></i>\r\n                        ");
            __builder.AddContent(176, detailExecution.ReportName);
            __builder.AddMarkupContent(177, "\r\n                        ");
            __builder.OpenElement(178, "small");
            __builder.AddAttribute(179, "class", "text-muted ml-2 font-size-sm font-weight-normal");
            __builder.AddContent(180, detailExecution.InstanceName);
            __builder.AddMarkupContent(181, " &nbsp;·&nbsp; ");
            __builder.AddContent(182, UserPrefs.FormatDateTime(detailExecution.StartedUtc));
            __builder.AddMarkupContent(183, "\r\n                            &nbsp;·&nbsp; ");
            __builder.AddContent(184, detailExecution.RowCount);
            __builder.AddMarkupContent(185, " rows &nbsp;·&nbsp; ");
            __builder.AddContent(186, detailExecution.DurationLabel);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(187, "\r\n                    ");
            __builder.OpenElement(188, "div");
            __builder.AddAttribute(189, "class", "d-flex align-items-center");
            __builder.OpenElement(190, "button");
            __builder.AddAttribute(191, "class", "btn btn-sm btn-light-success font-weight-bold mr-2");
            // These exports use the same column resolution as the row buttons, so the file matches
            // the columns shown in the modal.
            __builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportCsv(detailExecution)));
            __builder.AddMarkupContent(193, "<i class=\"la la-file-csv mr-1\"></i> Export CSV\r\n                        ");
            __builder.CloseElement();
            __builder.AddMarkupContent(194, "\r\n                        ");
            __builder.OpenElement(195, "button");
            __builder.AddAttribute(196, "class", "btn btn-sm btn-light-danger font-weight-bold mr-3");
            __builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportPdf(detailExecution)));
            __builder.AddMarkupContent(198, "<i class=\"la la-file-pdf-o mr-1\"></i> Export PDF\r\n                        ");
            __builder.CloseElement();
            __builder.AddMarkupContent(199, "\r\n                        ");
            __builder.OpenElement(200, "button");
            __builder.AddAttribute(201, "type", "button");
            __builder.AddAttribute(202, "class", "close");
            __builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetail));
            __builder.AddMarkupContent(204, "<i class=\"ki ki-close icon-sm text-muted\"></i>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(205, "\r\n                ");
            __builder.OpenElement(206, "div");
            __builder.AddAttribute(207, "class", "modal-body p-0");
            // Rows are read from the execution on every render, then columns are resolved and the
            // sort applied; the column list is computed before sorting because the sort looks up
            // its column definition in it.
            var detailRows = detailExecution.GetRows();
            var detailCols = GetDetailColumns(detailRows);
            var sortedDetailRows = GetSortedDetailRows(detailRows, detailCols);
            // The empty check uses the unsorted list; GetDetailColumns also returns no columns in
            // that case, so the header loop would have nothing to draw.
            if (detailRows.Count == 0)
            {
                __builder.AddMarkupContent(208, "<div class=\"text-center py-8 text-muted\">No data rows.</div>");
            }
            else
            {
                __builder.OpenElement(209, "div");
                __builder.AddAttribute(210, "class", "table-responsive");
                __builder.OpenElement(211, "table");
                __builder.AddAttribute(212, "class", "table table-head-custom table-vertical-center table-head-bg table-borderless mb-0");
                __builder.OpenElement(213, "thead");
                __builder.OpenElement(214, "tr");
                // The first column is a row counter, not a data field, so it is neither sortable
                // nor part of the column list.
                __builder.AddMarkupContent(215, "<th class=\"pl-7 text-muted font-weight-bolder font-size-sm\">#</th>");
                foreach (var col in detailCols)
                {
                    __builder.OpenElement(216, "th");
                    __builder.AddAttribute(217, "class", "text-muted font-weight-bolder font-size-sm " + (col.Sortable ? "erp-sortable" : ""));
                    // The handler is attached to every header but only toggles for sortable
                    // columns; the cursor style mirrors the same flag.
                    __builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (col.Sortable) ToggleDetailSort(col.Field); }));
                    __builder.AddAttribute(219, "style", "cursor:" + (col.Sortable ? "pointer" : "default"));
                    __builder.AddContent(220, col.Label);
                    // The direction icon appears only on the header of the field currently sorted.
                    if (detailSortField == col.Field)
                    {
                        __builder.OpenElement(221, "i");
                        __builder.AddAttribute(222, "class", "la " + GetDetailSortIconClass(col) + " ml-1");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(223, "\r\n                                ");
                __builder.OpenElement(224, "tbody");
                // Numbering follows the sorted order, so row 1 is always the first row on screen,
                // not the first row stored.
                for (int i = 0; i < sortedDetailRows.Count; i++)
                {
                    var row = sortedDetailRows[i];
                    var rowNum = i + 1;
                    __builder.OpenElement(225, "tr");
                    __builder.OpenElement(226, "td");
                    __builder.AddAttribute(227, "class", "pl-7 text-muted font-size-xs");
                    __builder.AddContent(228, rowNum);
                    __builder.CloseElement();
                    foreach (var col in detailCols)
                    {
                        // A missing field yields an empty string, so a row lacking a column still
                        // gets an empty cell and the table stays aligned.
                        var raw = GetRowCellRaw(row, col.Field);
                        __builder.OpenElement(229, "td");
                        // Type names badge and boolean are compared exactly, while multiline and
                        // scrolltext ignore case; any other type, or none, goes to
                        // FormatCellDisplay.
                        if (col.Type == "badge")
                        {
                            // Active and Enabled are shown green and Disabled red; any other
                            // value, including an empty one, gets the warning style.
                            var badgeClass = raw switch
                            {
                                "Active" or "Enabled" => "label-light-success",
                                "Disabled" => "label-light-danger",
                                _ => "label-light-warning"
                            };
                            __builder.OpenElement(230, "span");
                            __builder.AddAttribute(231, "class", "label " + badgeClass + " label-inline font-weight-bold font-size-sm");
                            __builder.AddContent(232, raw);
                            __builder.CloseElement();
                        }
                        else if (string.Equals(col.Type, "multiline", StringComparison.OrdinalIgnoreCase))
                        {
                            __builder.OpenElement(233, "div");
                            __builder.AddAttribute(234, "class", "erp-report-multiline-cell");
                            __builder.AddContent(235, ReportCellDisplayHelper.FormatMultilineDisplay(raw));
                            __builder.CloseElement();
                        }
                        else if (string.Equals(col.Type, "scrolltext", StringComparison.OrdinalIgnoreCase))
                        {
                            __builder.OpenElement(236, "div");
                            __builder.AddAttribute(237, "class", "erp-report-multiline-cell");
                            __builder.AddContent(238, ReportCellDisplayHelper.FormatScrollTextDisplay(raw));
                            __builder.CloseElement();
                        }
                        else if (col.Type == "boolean")
                        {
                            // JsonElement.ToString gives True for a JSON true and returns the text
                            // of a JSON string as is, so both spellings count as yes; anything
                            // else shows No.
                            if (raw is "True" or "true")
                            {
                                __builder.AddMarkupContent(239, "<span class=\"label label-light-success label-inline font-weight-bold font-size-sm\">Yes</span>");
                            }
                            else
                            {
                                __builder.AddMarkupContent(240, "<span class=\"label label-light-secondary label-inline font-weight-bold font-size-sm\">No</span>");
                            }
                        }
                        else
                        {
                            __builder.OpenElement(241, "span");
                            __builder.AddAttribute(242, "class", "font-size-sm");
                            __builder.AddContent(243, FormatCellDisplay(col, raw));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(244, "\r\n                ");
            __builder.OpenElement(245, "div");
            __builder.AddAttribute(246, "class", "modal-footer");
            __builder.OpenElement(247, "button");
            __builder.AddAttribute(248, "class", "btn btn-secondary font-weight-bold");
            // Both the header close icon and this footer button clear every detail field through
            // CloseDetail.
            __builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetail));
            __builder.AddContent(250, "Close");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The delete prompt is an AppModal whose visibility is bound two-way to showDeleteConfirm,
        // so closing it inside the modal also updates the field.
        __builder.OpenComponent<AppModal>(251);
        __builder.AddComponentParameter(252, "Title", "Confirm Delete");
        __builder.AddComponentParameter(253, "Size", "lg");
        __builder.AddComponentParameter(254, "IsOpen", showDeleteConfirm);
        __builder.AddComponentParameter(255, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => showDeleteConfirm = value));
        __builder.AddAttribute(256, "BodyContent", (RenderFragment)((__builder2) => {
            __builder2.OpenElement(257, "div");
            __builder2.AddAttribute(258, "class", "text-center py-4");
            __builder2.AddMarkupContent(259, "<span class=\"svg-icon svg-icon-5x svg-icon-danger mb-4 d-block\"><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"48\" height=\"48\" viewBox=\"0 0 24 24\" fill=\"#F64E60\"><path d=\"M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M13,17h-2v-2h2V17z M13,13h-2V7h2V13z\"></path></svg></span>\r\n            ");
            __builder2.AddMarkupContent(260, "<p class=\"font-weight-bold text-dark mb-1\">Delete this execution record?</p>\r\n            ");
            __builder2.OpenElement(261, "p");
            __builder2.AddAttribute(262, "class", "font-weight-bolder");
            // Shows the report name and formatted start time captured when the prompt was opened.
            __builder2.AddContent(263, deleteConfirmName);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(264, "\r\n            ");
            __builder2.AddMarkupContent(265, "<p class=\"text-muted font-size-xs\">The result data will be permanently removed.</p>");
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(266, "FooterContent", (RenderFragment)((__builder2) => {
            __builder2.OpenElement(267, "button");
            __builder2.AddAttribute(268, "class", "btn btn-secondary font-weight-bold mr-2");
            // Cancel only hides the modal; deleteConfirmId keeps the old id until
            // OpenDeleteConfirm replaces it on the next open.
            __builder2.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
            __builder2.AddContent(270, "Cancel");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(271, "\r\n        ");
            __builder2.OpenElement(272, "button");
            __builder2.AddAttribute(273, "class", "btn btn-danger font-weight-bold");
            __builder2.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
            __builder2.AddMarkupContent(275, "<i class=\"flaticon2-delete icon-sm mr-1\"></i> Delete\r\n        ");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

        /// <summary>
        /// Page n skips (n − 1) × 20 records and takes up to 20, so page 2 of 45 records yields
        /// records 21 to 40 and page 3 the last five.
        /// </summary>
        private IEnumerable<ReportExecutionDto> PagedItems =>
        filtered.Skip((currentPage - 1) * pageSize).Take(pageSize);

    /// <summary>
    /// Sets the layout title and breadcrumb trail, then loads the list; the first render before
    /// this finishes shows the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        layout?.SetPageTitle("Reports History", new List<BreadcrumbItem>
        {
            new("Reports", "#", IsActive: false),
            new("Reports History", "/results")
        });
        await LoadAsync();
    }

    /// <summary>
    /// Asks the service for the execution count first and uses it to size the second argument of
    /// the list call, then materialises the result into all. Filters are reapplied so the current
    /// filter fields take effect on the new data, which also returns the view to page 1.
    /// </summary>
    private async Task LoadAsync()
    {
        isLoading = true;
        var total = await ExecutionService.CountAsync();
        all = (await ExecutionService.ListAsync(1, total + 1)).ToList();
        ApplyFilters();
        isLoading = false;
    }

    /// <summary>
    /// Report and instance match as case-insensitive substrings, while status must equal the
    /// selected option exactly; an empty field skips its test. For example, filter text mail keeps
    /// a report named Mailbox Sizes. The page goes back to 1 because the old page may no longer
    /// exist in the shorter list.
    /// </summary>
    private void ApplyFilters()
    {
        filtered = all.Where(x =>
            (string.IsNullOrEmpty(filterReport) || x.ReportName.Contains(filterReport, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrEmpty(filterInstance) || x.InstanceName.Contains(filterInstance, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrEmpty(filterStatus) || x.Status == filterStatus)
        ).ToList();
        currentPage = 1;
    }

    /// <summary>
    /// Clears all three filters and reruns ApplyFilters, so filtered becomes a copy of all and the
    /// view returns to page 1.
    /// </summary>
    private void ResetFilters()
    {
        filterReport = string.Empty;
        filterInstance = string.Empty;
        filterStatus = string.Empty;
        ApplyFilters();
    }

    /// <summary>
    /// Opens the modal right away with no definition columns and no sort, then loads the report
    /// definition; if none is found, the columns stay empty and the modal falls back to the data's
    /// own keys.
    /// </summary>
    private async Task OpenDetailAsync(ReportExecutionDto ex)
    {
        detailExecution = ex;
        detailColumns = new List<ColumnDefinition>();
        detailSortField = string.Empty;
        detailSortAsc = true;
        var def = await CatalogService.GetByIdAsync(ex.ReportDefinitionId);
        if (def is not null)
            detailColumns = def.GetColumns();
    }

    /// <summary>
    /// Resets every detail field so the next execution opened starts unsorted and without the
    /// previous report's columns.
    /// </summary>
    private void CloseDetail()
    {
        detailExecution = null;
        detailColumns = new List<ColumnDefinition>();
        detailSortField = string.Empty;
        detailSortAsc = true;
    }

    /// <summary>
    /// With no sort field the stored list is returned as is. Otherwise the column definition is
    /// found ignoring case and handed to ReportGridSortHelper with the field and direction; the
    /// definition can be null when the field is not among the columns.
    /// </summary>
    private List<Dictionary<string, System.Text.Json.JsonElement>> GetSortedDetailRows(
        List<Dictionary<string, System.Text.Json.JsonElement>> rows,
        IReadOnlyList<ColumnDefinition> cols)
    {
        if (string.IsNullOrEmpty(detailSortField)) return rows;
        var colDef = cols.FirstOrDefault(c => string.Equals(c.Field, detailSortField, StringComparison.OrdinalIgnoreCase));
        return ReportGridSortHelper.SortRows(rows, detailSortField, detailSortAsc, colDef);
    }

    /// <summary>
    /// Clicking the current column flips its direction; clicking another column switches to it in
    /// ascending order. Clicking Name twice gives Name descending, and then clicking Size gives
    /// Size ascending.
    /// </summary>
    private void ToggleDetailSort(string field)
    {
        if (detailSortField == field) detailSortAsc = !detailSortAsc;
        else { detailSortField = field; detailSortAsc = true; }
    }

    /// <summary>
    /// Only the direction decides the icon; the column argument does not change the result.
    /// </summary>
    private string GetDetailSortIconClass(ColumnDefinition col) =>
        detailSortAsc ? "la-sort-amount-asc" : "la-sort-amount-desc";

    /// <summary>
    /// Column keys come from the first row only, compared ignoring case. When the report definition
    /// has columns, those whose field appears in that row are kept in definition order. If none
    /// match, or the definition has no columns, each key becomes a column named after itself. For a
    /// first row with Name and size and definition columns Name, Size and Owner, the result is Name
    /// and Size. No rows gives no columns.
    /// </summary>
    private IReadOnlyList<ColumnDefinition> GetDetailColumns(
        List<Dictionary<string, System.Text.Json.JsonElement>> rows)
    {
        var keys = rows.FirstOrDefault()?.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
        if (keys.Count == 0) return Array.Empty<ColumnDefinition>();
        if (detailColumns.Count > 0)
        {
            var fromDef = detailColumns.Where(c => keys.Contains(c.Field)).ToList();
            if (fromDef.Count > 0) return fromDef;
        }
        return keys.Select(k => new ColumnDefinition { Field = k, Label = k }).ToList();
    }

    /// <summary>
    /// Tries the exact key first, then scans for a key that matches ignoring case, so a definition
    /// field Size still finds a row key size; with no match the cell is empty.
    /// </summary>
    private static string GetRowCellRaw(Dictionary<string, System.Text.Json.JsonElement> row, string field)
    {
        if (row.TryGetValue(field, out var el))
            return el.ToString();
        foreach (var kv in row)
        {
            if (string.Equals(kv.Key, field, StringComparison.OrdinalIgnoreCase))
                return kv.Value.ToString();
        }
        return string.Empty;
    }

    /// <summary>
    /// Number columns are parsed with the invariant culture and shown with the user's group
    /// separators, so 1234567 becomes 1,234,567 under an English culture. A value with a fraction
    /// or exponent goes through double and is truncated, so 12.9 shows as 12 and 1e3 as 1,000. Text
    /// that is not a number is shown unchanged. Date-like columns get a full timestamp; everything
    /// else goes to FormatMaybeIso.
    /// </summary>
    private string FormatCellDisplay(ColumnDefinition col, string raw)
    {
        if (string.Equals(col.Type, "number", StringComparison.OrdinalIgnoreCase))
        {
            if (long.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
                return n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                return ((long)d).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            return raw;
        }

        // A field ending in Date or Time, or a column typed date, takes the timestamp path even if
        // its type is something other than number.
        if (LooksLikeDateSortField(col))
            return FormatTimestampWithSeconds(raw);

        return UserPrefs.FormatMaybeIso(raw);
    }

    /// <summary>Detects date columns by type or field name.</summary>
    private static bool LooksLikeDateSortField(ColumnDefinition col) =>
        string.Equals(col.Type, "date", StringComparison.OrdinalIgnoreCase) ||
        col.Field.EndsWith("Date", StringComparison.OrdinalIgnoreCase) ||
        col.Field.EndsWith("Time", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(col.Field, "Timestamp", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(col.Field, "ReceivedTime", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input comes back unchanged and text containing @ is returned trimmed, without any
    /// parse attempt. Otherwise parsing is tried with the invariant culture and round-trip kind,
    /// then with the current culture; text that fails both is returned trimmed. A parsed value is
    /// converted to the server's local time and written as day, abbreviated month and four-digit
    /// year, then 24-hour time with seconds.
    /// </summary>
    private static string FormatTimestampWithSeconds(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return raw ?? string.Empty;

        var trimmed = raw.Trim();
        if (trimmed.Contains('@', StringComparison.Ordinal))
            return trimmed;

        if (!DateTimeOffset.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite |
                System.Globalization.DateTimeStyles.AllowInnerWhite | System.Globalization.DateTimeStyles.RoundtripKind, out var dto) &&
            !DateTimeOffset.TryParse(trimmed, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dto))
            return trimmed;

        return dto.ToLocalTime().ToString("dd/MMM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same columns as the detail modal, so the file follows the definition order and
    /// drops fields that the first row lacks; when no columns resolve, the service's own overload
    /// chooses them. The text is UTF-8 encoded and base64 encoded for the browser call. Spaces in
    /// the report name become underscores, so Mailbox Sizes gives a name starting Mailbox_Sizes_
    /// followed by the start time formatted as yyyyMMdd_HHmmss.
    /// </summary>
    private async Task ExportCsv(ReportExecutionDto ex)
    {
        var rows = ex.GetRows();
        var cols = GetDetailColumns(rows).Select(c => c.Field).ToList();
        var csv = cols.Count > 0
            ? ReportExecutionService.ToCsv(ex, cols)
            : ReportExecutionService.ToCsv(ex);
        var bytes = System.Text.Encoding.UTF8.GetBytes(csv);
        var base64 = Convert.ToBase64String(bytes);
        var fileName = $"{ex.ReportName.Replace(" ", "_")}_{ex.StartedUtc:yyyyMMdd_HHmmss}.csv";
        await JS.InvokeVoidAsync("downloadBase64File", base64, fileName, "text/csv");
    }

    /// <summary>
    /// Resolves columns the same way as the CSV export, passing null when none resolve, and uses
    /// the report name as the document title. An empty byte array ends the method without any
    /// download or message.
    /// </summary>
    private async Task ExportPdf(ReportExecutionDto ex)
    {
        var rows = ex.GetRows();
        var cols = GetDetailColumns(rows);
        var pdfBytes = cols.Count > 0
            ? ReportExecutionService.ToPdf(ex, cols.Select(c => c.Field).ToList(), ex.ReportName)
            : ReportExecutionService.ToPdf(ex, null, ex.ReportName);
        if (pdfBytes.Length == 0)
            return;
        var base64 = Convert.ToBase64String(pdfBytes);
        var fileName = $"{ex.ReportName.Replace(" ", "_")}_{ex.StartedUtc:yyyyMMdd_HHmmss}.pdf";
        await JS.InvokeVoidAsync("downloadBase64File", base64, fileName, "application/pdf");
    }

    /// <summary>
    /// Text shown in the delete prompt; set together with deleteConfirmId so the prompt and the
    /// deleted record always refer to the same execution.
    /// </summary>
    private string deleteConfirmName = string.Empty;

    /// <summary>
    /// Captures the id and a label of report name and formatted start time before opening the
    /// modal, so the prompt does not depend on the row still being on the current page.
    /// </summary>
    private void OpenDeleteConfirm(ReportExecutionDto ex)
    {
        deleteConfirmId = ex.Id;
        deleteConfirmName = ex.ReportName + " — " + UserPrefs.FormatDateTime(ex.StartedUtc);
        showDeleteConfirm = true;
    }

    /// <summary>
    /// Closes the modal before the delete runs, then reloads everything from the service, so the
    /// list reflects the deletion and the view returns to page 1 with the current filters still
    /// applied.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        showDeleteConfirm = false;
        await ExecutionService.DeleteAsync(deleteConfirmId);
        await LoadAsync();
    }
}
