/*
 * Loads one report definition from the catalog by its route category and code, fills parameter
 * defaults and a connected Exchange instance, and runs the report through the execution service
 * once a chain of checks and the license gate allow it. The returned rows drive a grid with
 * free-text search, column sort and 25-row paging, and the same rows feed CSV and PDF downloads
 * through a browser JavaScript function. Columns, rows, resultColumnFields and the sort fields are
 * shared state. Definitions must load before InitializeSelectedColumns runs. Any new rows must
 * pass through UpdateResultColumnsFromRows before ApplyDefaultResultSort, because the default sort
 * reads the resulting column set. A history modal can swap in a stored run instead of executing,
 * and a favorite toggle and a license lock banner sit beside the run flow.
 */
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure;
using ExchangeReportPlus.Infrastructure.Connectivity;
using ExchangeReportPlus.Infrastructure.Database;
using System.Text.Json;
using ExchangeReportPlus.Infrastructure.Diagnostics;
using ExchangeReportPlus.Modules.DesignSystem;
using ExchangeReportPlus.Modules.ReportsCatalog;
using ExchangeReportPlus.Modules.ReportsExecution;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ExchangeReportPlus.Host.Components.Pages;

public partial class ReportRunner : IDisposable
{
    /// <summary>
    /// Together with Code, identifies the report to load; OnParametersSetAsync does real work only
    /// when either value differs from the last load.
    /// </summary>
    [Parameter] public string Category { get; set; } = string.Empty;
    [Parameter] public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Supplied by the enclosing layout; when it is absent the page title and breadcrumbs are
    /// simply not set.
    /// </summary>
    [CascadingParameter] private MainLayout? layout { get; set; }

    [Inject] private ReportsCatalogService CatalogService { get; set; } = null!;
    [Inject] private ReportExecutionService ExecutionService { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private AuditLogService AuditSvc { get; set; } = null!;
    [Inject] private IUserPreferencesService UserPrefs { get; set; } = null!;
    [Inject] private IReportNavigationService ReportNav { get; set; } = null!;
    [Inject] private IInstanceConnectionManager ConnectionManager { get; set; } = null!;
    [Inject] private IReportMenuRefreshHub ReportMenuHub { get; set; } = null!;
    [Inject] private IReportLicenseGate LicenseGate { get; set; } = null!;
    [Inject] private IHandledExceptionRecorder ErrorRecorder { get; set; } = null!;

    /// <summary>
    /// Null until a load finds the report; stays null when the catalog has no entry for the
    /// category and code.
    /// </summary>
    private ReportDefinitionDto? report;
    private List<ParameterDefinition> parameters = [];
    private List<ColumnDefinition> columns = [];
    private List<ExchangeInstance> instances = [];
    /// <summary>
    /// Current form values keyed by parameter name, ignoring case; every value is a string, and
    /// date defaults are written as yyyy-MM-dd. RunReport sends a copy of this map.
    /// </summary>
    private readonly Dictionary<string, string> paramValues = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null means no instance is chosen, which RunReport rejects before anything else.
    /// </summary>
    private Guid? selectedInstanceId;
    private bool isRunning;
    private bool isLoading = true;
    private bool hasRun;
    private bool isFavorite;

    /// <summary>
    /// Rows of the result on screen, each mapping a field name to its JSON value; replaced by each
    /// run or history load and emptied when another report loads.
    /// </summary>
    private List<Dictionary<string, JsonElement>> rows = [];
    private ReportExecutionDto? lastExecution;
    private string? runError;
    private string? loadError;
    /// <summary>
    /// Category and code of the last load, compared on every parameter set so unchanged route
    /// values do not reset the page.
    /// </summary>
    private string? _loadedCategory;
    private string? _loadedCode;
    private string sortField = string.Empty;
    private bool sortAsc = true;
    /// <summary>
    /// One-based page index into FilteredRows; reset to 1 whenever the search, sort or result set
    /// changes so the view never starts past the end.
    /// </summary>
    private int currentPage = 1;
    private const int pageSize = 25;
    private string resultSearch = string.Empty;
    private bool parametersExpanded;
    private bool columnsExpanded;
    /// <summary>
    /// Columns the user asks the run to return, sent as the SelectedColumns parameter; rebuilt from
    /// column defaults by InitializeSelectedColumns.
    /// </summary>
    private HashSet<string> selectedColumnFields = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fields actually present in the shown result, taken from its first row by
    /// UpdateResultColumnsFromRows; an empty set means none are known yet.
    /// </summary>
    private HashSet<string> resultColumnFields = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Filtered + sorted rows.</summary>
    private IReadOnlyList<Dictionary<string, JsonElement>> FilteredRows
    {
        // Recomputed on every access: the search keeps rows where any cell's text contains the
        // trimmed term ignoring case, then sorting goes to ReportGridSortHelper along with the
        // matching column definition, or null when the sort field is not a defined column.
        get
        {
            IEnumerable<Dictionary<string, JsonElement>> actual = rows;
            if (!string.IsNullOrWhiteSpace(resultSearch))
            {
                var s = resultSearch.Trim();
                // Cells are compared through JsonElement.ToString, so non-string values match on
                // that text form.
                actual = actual.Where(r => r.Values.Any(v => v.ToString().Contains(s, StringComparison.OrdinalIgnoreCase)));
            }

            if (!string.IsNullOrEmpty(sortField))
            {
                var sortCol = columns.FirstOrDefault(c => string.Equals(c.Field, sortField, StringComparison.OrdinalIgnoreCase));
                return ReportGridSortHelper.SortRows(actual, sortField, sortAsc, sortCol);
            }

            return actual.ToList();
        }
    }

    /// <summary>
    /// With pageSize 25, page 3 skips 50 rows and takes rows 51 to 75; a page past the end yields
    /// an empty sequence. Each access re-runs the whole filter and sort.
    /// </summary>
    private IEnumerable<Dictionary<string, JsonElement>> PagedRows
        => FilteredRows.Skip((currentPage - 1) * pageSize).Take(pageSize);

    /// <summary>
    /// The column picker, the at-least-one-column check and the SelectedColumns parameter all
    /// depend on the report defining columns.
    /// </summary>
    private bool HasColumnPicker => columns.Count > 0;

    /// <summary>
    /// Chooses grid columns in priority order: defined columns named in resultColumnFields, keeping
    /// definition order and metadata; else those fields as bare columns labeled by field name;
    /// without computed fields, defined columns present in the first row; finally every defined
    /// column.
    /// </summary>
    private IReadOnlyList<ColumnDefinition> ResultColumns
    {
        get
        {
            if (resultColumnFields.Count > 0)
            {
                var matched = columns.Where(c => resultColumnFields.Contains(c.Field)).ToList();
                // Example: a result with keys A and B that match no definition shows two plain
                // columns labeled A and B.
                return matched.Count > 0 ? matched : resultColumnFields.Select(f => new ColumnDefinition { Field = f, Label = f }).ToList();
            }

            if (rows.Count > 0)
            {
                var keys = rows[0].Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var fromRows = columns.Where(c => keys.Contains(c.Field)).ToList();
                if (fromRows.Count > 0)
                    return fromRows;
            }

            return columns;
        }
    }

    /// <summary>
    /// Starts from the columns flagged IsDefault; if none are flagged, every defined column is
    /// selected so the picker never begins empty when columns exist.
    /// </summary>
    private void InitializeSelectedColumns()
    {
        selectedColumnFields = columns
            .Where(c => c.IsDefault)
            .Select(c => c.Field)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (selectedColumnFields.Count == 0 && columns.Count > 0)
            selectedColumnFields = columns.Select(c => c.Field).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private bool IsColumnSelected(string field) => selectedColumnFields.Contains(field);

    /// <summary>
    /// Set semantics make repeated adds or removals of the same field harmless.
    /// </summary>
    private void ToggleColumnSelection(string field, bool selected)
    {
        if (selected)
            selectedColumnFields.Add(field);
        else
            selectedColumnFields.Remove(field);
    }

    private void ResetSelectedColumns()
    {
        InitializeSelectedColumns();
    }

    private void ToggleParametersExpanded() => parametersExpanded = !parametersExpanded;

    private void ToggleColumnsExpanded() => columnsExpanded = !columnsExpanded;

    /// <summary>
    /// Called whenever rows change. Only the first row's keys are read, so keys that appear only in
    /// later rows never become columns; defined columns are matched ignoring case.
    /// </summary>
    private void UpdateResultColumnsFromRows()
    {
        if (rows.Count == 0)
        {
            // A copy of the selection rather than the same set, so later picker toggles do not
            // change the headers of the empty result.
            resultColumnFields = new HashSet<string>(selectedColumnFields, StringComparer.OrdinalIgnoreCase);
            return;
        }

        var keys = rows[0].Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        resultColumnFields = columns
            .Where(c => keys.Contains(c.Field))
            .Select(c => c.Field)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // When no defined column matches the returned keys, the raw keys are used so the grid is
        // not left empty; ResultColumns then shows them as plain columns.
        if (resultColumnFields.Count == 0)
            resultColumnFields = keys;
    }

    /// <summary>
    /// Clears all run, search, paging, sort and panel state before loading, so a previous report's
    /// results never show under a new one. It then loads the definition, parameter defaults,
    /// instances, history count, favorite flag and license state in that order. Any failure is
    /// caught, and the page shows a fixed load message while the exception goes to the recorder.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // The first call always loads, because _loadedCategory starts null while Category starts
        // as an empty string.
        if (Category == _loadedCategory && Code == _loadedCode) return;
        _loadedCategory = Category;
        _loadedCode = Code;

        isLoading = true;
        hasRun = false;
        lastExecution = null;
        rows = [];
        paramValues.Clear();
        selectedInstanceId = null;
        runError = null;
        loadError = null;
        resultSearch = string.Empty;
        currentPage = 1;
        sortField = string.Empty;
        sortAsc = true;
        parametersExpanded = false;
        columnsExpanded = false;

        try
        {
            // Route slugs map to stored category names ignoring case: "onprem" becomes OnPrem and
            // "exo" becomes ExchangeOnline; any other value is passed through unchanged.
            var dbCategory = Category?.ToLowerInvariant() switch { "onprem" => "OnPrem", "exo" => "ExchangeOnline", _ => Category ?? string.Empty };
            report = await CatalogService.GetByCodeAsync(dbCategory, Code ?? string.Empty);
            // An unknown report returns here with loadError still null; finally clears isLoading,
            // and the explicit render below is skipped, leaving the framework's render after this
            // method.
            if (report is null) return;

            parameters = report.GetParameters();
            columns = report.GetColumns();
            InitializeSelectedColumns();
            // Cleared so ResultColumns falls back to the defined columns until a run produces
            // rows.
            resultColumnFields.Clear();

            // Every parameter gets an entry, empty when it has no default, so GetParam and the
            // required check see all of them.
            foreach (var p in parameters)
                paramValues[p.Name] = p.DefaultValue ?? string.Empty;

            // Must follow the defaults above, because date ranges are only filled in when both
            // ends are still blank.
            ApplyDefaultDateRanges();

            instances = (await CatalogService.ListInstancesForCategoryAsync(dbCategory)).ToList();
            // Prefers the instance flagged IsDefault, else the first listed; stays null when the
            // category has no instances.
            selectedInstanceId = instances.FirstOrDefault(i => i.IsDefault)?.Id ?? instances.FirstOrDefault()?.Id;

            historyCount = await ExecutionService.CountForReportAsync(report.Id);
            isFavorite = await ReportNav.IsFavoriteAsync(report.Id);
            await ReportNav.RecordVisitAsync(report.Id);
            // Sets the lock banner during load, so a locked report shows as locked before any run
            // attempt.
            await RefreshLicenseUiAsync(report.Id);

            // Any category other than OnPrem is labeled Exchange Online in the breadcrumb.
            var catLabel = report.Category == "OnPrem" ? "Exchange Server" : "Exchange Online";
            layout?.SetPageTitle(report.Name, new()
            {
                new BreadcrumbItem("Reports", "#", IsActive: false),
                new BreadcrumbItem(catLabel, "#", IsActive: false),
                new BreadcrumbItem(report.Name, report.ReportUrl, IsActive: true)
            });
        }
        catch (Exception ex)
        {
            // The user sees only this fixed text; the exception detail is passed to the recorder
            // together with the category and code.
            loadError = "Could not load this report.";
            try { await ErrorRecorder.RecordAsync("ReportRunner.LoadReport", ex, $"{Category}/{Code}"); } catch { /* recorder must never mask the page */ }
        }
        finally { isLoading = false; }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Fills a date pair only when the report defines both ends and both are still blank, so
    /// defaults from the definition are kept. The window comes from the first matching rule on
    /// report code or subcategory, with today in local time as the end. A report that matches no
    /// rule keeps blank DateRange values.
    /// </summary>
    private void ApplyDefaultDateRanges()
    {
        var today = DateTime.Today;

        if (parameters.Any(p => p.Name == "DateRangeFrom")
            && parameters.Any(p => p.Name == "DateRangeTo")
            && string.IsNullOrWhiteSpace(GetParam("DateRangeFrom"))
            && string.IsNullOrWhiteSpace(GetParam("DateRangeTo")))
        {
            // Example: an Auditing subcategory report gets a From date seven days before today and
            // a To date of today.
            if (string.Equals(report?.Code, "onprem-permission-change-history", StringComparison.OrdinalIgnoreCase)
                || string.Equals(report?.Code, "onprem-security-change-history", StringComparison.OrdinalIgnoreCase)
                || string.Equals(report?.Code, "onprem-compliance-audit-log-analysis", StringComparison.OrdinalIgnoreCase)
                || string.Equals(report?.SubCategory, "Auditing", StringComparison.OrdinalIgnoreCase))
            {
                paramValues["DateRangeFrom"] = today.AddDays(-7).ToString("yyyy-MM-dd");
                paramValues["DateRangeTo"] = today.ToString("yyyy-MM-dd");
            }
            else if (string.Equals(report?.SubCategory, "Mail Flow", StringComparison.OrdinalIgnoreCase))
            {
                paramValues["DateRangeFrom"] = today.AddDays(-1).ToString("yyyy-MM-dd");
                paramValues["DateRangeTo"] = today.ToString("yyyy-MM-dd");
            }
            else if (string.Equals(report?.SubCategory, "Mail Traffic", StringComparison.OrdinalIgnoreCase))
            {
                // Mail Traffic goes back 7 days for ExchangeOnline and 3 days otherwise; both
                // spans fit within the 10-day limit that TryValidateExoMessageTraceDateRange
                // enforces.
                var daysBack = string.Equals(report?.Category, "ExchangeOnline", StringComparison.OrdinalIgnoreCase) ? 7 : 3;
                paramValues["DateRangeFrom"] = today.AddDays(-daysBack).ToString("yyyy-MM-dd");
                paramValues["DateRangeTo"] = today.ToString("yyyy-MM-dd");
            }
            else if (string.Equals(report?.SubCategory, "Mailboxes", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(report?.SubCategory, "Groups", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(report?.SubCategory, "Security", StringComparison.OrdinalIgnoreCase))
            {
                paramValues["DateRangeFrom"] = today.AddDays(-30).ToString("yyyy-MM-dd");
                paramValues["DateRangeTo"] = today.ToString("yyyy-MM-dd");
            }
        }

        // Created-date pairs default to the last 90 days, except for inventory reports and the two
        // named group reports, which keep them blank.
        if (parameters.Any(p => p.Name == "CreatedDateFrom")
            && parameters.Any(p => p.Name == "CreatedDateTo")
            && string.IsNullOrWhiteSpace(GetParam("CreatedDateFrom"))
            && string.IsNullOrWhiteSpace(GetParam("CreatedDateTo"))
            && !IsInventoryReport()
            && !string.Equals(report?.Code, "exo-m365-groups-analysis", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(report?.Code, "exo-groups-without-owners", StringComparison.OrdinalIgnoreCase))
        {
            paramValues["CreatedDateFrom"] = today.AddDays(-90).ToString("yyyy-MM-dd");
            paramValues["CreatedDateTo"] = today.ToString("yyyy-MM-dd");
        }
    }

    /// <summary>
    /// Upper bound for date inputs, read from the local clock each time, so it moves forward at
    /// midnight.
    /// </summary>
    private string MaxSelectableDate => DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// True for codes containing "inventory" or "mailbox-activity-analysis", for Groups reports in
    /// either category, for the Permissions subcategory, and for a fixed list of mailbox and
    /// compliance codes. Every comparison ignores case.
    /// </summary>
    private bool UsesReturnCapMaxResults()
        => report?.Code?.Contains("inventory", StringComparison.OrdinalIgnoreCase) == true
           || (string.Equals(report?.Category, "ExchangeOnline", StringComparison.OrdinalIgnoreCase) && string.Equals(report?.SubCategory, "Groups", StringComparison.OrdinalIgnoreCase))
           || (string.Equals(report?.Category, "OnPrem", StringComparison.OrdinalIgnoreCase) && string.Equals(report?.SubCategory, "Groups", StringComparison.OrdinalIgnoreCase))
           || string.Equals(report?.SubCategory, "Permissions", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-mailbox-storage-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailbox-storage-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-mailboxes-inactive", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailboxes-inactive", StringComparison.OrdinalIgnoreCase)
           || report?.Code?.Contains("mailbox-activity-analysis", StringComparison.OrdinalIgnoreCase) == true
           || string.Equals(report?.Code, "exo-mailbox-permissions", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailbox-permissions", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-mailbox-forwarding-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailbox-forwarding-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-mailbox-archive-retention", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailbox-archive-retention", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-mailbox-client-access", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailbox-client-access", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-mailbox-auditing", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailbox-auditing", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-mailbox-lifecycle", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailbox-lifecycle", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-mailbox-recoverable-items", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-inbox-rule-security-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailbox-security-settings", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-external-forwarding-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-compliance-retention-policy-assignment", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-compliance-mailboxes-without-retention-policy", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-compliance-litigation-hold-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-compliance-mailbox-archive-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "exo-compliance-mailbox-auditing-status", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-compliance-retention-policy-assignment", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-compliance-mailboxes-without-retention-policy", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-compliance-litigation-hold-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-compliance-retention-hold-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-compliance-archive-mailbox", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-compliance-mailbox-auditing-status", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-compliance-audit-log-analysis", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-compliance-ediscovery-hold-analysis", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches "inventory" anywhere in the code, ignoring case.
    /// </summary>
    private bool IsInventoryReport() => report?.Code?.Contains("inventory", StringComparison.OrdinalIgnoreCase) == true;

    private bool IsLicensesCategoryReport()
        => string.Equals(report?.SubCategory, "Licenses", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Event-based reports, meaning the Auditing subcategory and the two change-history codes,
    /// describe the cap in events. Other reports take a noun from the parameter label, checking
    /// groups, then users, then results, with mailboxes as the fallback. Example: the label "Max
    /// groups" yields "...number of groups per run."
    /// </summary>
    private string GetMaxResultsHelperText(ParameterDefinition param)
    {
        if (string.Equals(report?.Code, "onprem-permission-change-history", StringComparison.OrdinalIgnoreCase))
            return "Returns up to the specified number of events per run.";

        if (string.Equals(report?.SubCategory, "Auditing", StringComparison.OrdinalIgnoreCase)
            || string.Equals(report?.Code, "onprem-security-change-history", StringComparison.OrdinalIgnoreCase))
            return "Returns up to the specified number of events per run.";

        var cap = "mailboxes";
        if (param.Label.Contains("groups", StringComparison.OrdinalIgnoreCase)) cap = "groups";
        else if (param.Label.Contains("users", StringComparison.OrdinalIgnoreCase)) cap = "users";
        else if (param.Label.Contains("results", StringComparison.OrdinalIgnoreCase)) cap = "results";

        _ = UsesReturnCapMaxResults();
        return $"Returns up to the specified number of {cap} per run.";
    }

    /// <summary>
    /// Applies only to ExchangeOnline reports in Mail Flow or Mail Traffic that define both date
    /// parameters; blank or unparsable values pass here. Ends given in reverse order are swapped
    /// first.
    /// </summary>
    private bool TryValidateExoMessageTraceDateRange(out string errorMessage)
    {
        errorMessage = string.Empty;
        if (report?.Category != "ExchangeOnline")
            return true;
        if (!string.Equals(report.SubCategory, "Mail Flow", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(report.SubCategory, "Mail Traffic", StringComparison.OrdinalIgnoreCase))
            return true;

        if (!parameters.Any(p => p.Name == "DateRangeFrom") || !parameters.Any(p => p.Name == "DateRangeTo"))
            return true;

        var fromRaw = GetParam("DateRangeFrom");
        var toRaw = GetParam("DateRangeTo");
        if (string.IsNullOrWhiteSpace(fromRaw) || string.IsNullOrWhiteSpace(toRaw))
            return true;

        // DateTime.TryParse without a provider uses the current culture.
        if (!DateTime.TryParse(fromRaw, out var from) || !DateTime.TryParse(toRaw, out var to))
            return true;

        // Time parts are dropped, so only calendar days count.
        var fromDay = from.Date;
        var toDay = to.Date;
        if (fromDay > toDay)
            (fromDay, toDay) = (toDay, fromDay);

        // The span is a difference of days: from day 1 to day 11 is 10 and passes, while day 1 to
        // day 12 is 11 and fails.
        if ((toDay - fromDay).TotalDays > 10)
        {
            errorMessage = "Exchange Online message trace allows a maximum of 10 days per query. Please narrow the date range.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing name reads as empty, which the required check treats as unset.
    /// </summary>
    private string GetParam(string name) => paramValues.TryGetValue(name, out var v) ? v : string.Empty;
    private void SetParam(string name, string value) => paramValues[name] = value;

    /// <summary>
    /// Asks the connection manager on each evaluation, so the rendered status follows the manager's
    /// current state.
    /// </summary>
    private bool IsSelectedInstanceConnected => selectedInstanceId is { } id && ConnectionManager.IsConnected(id);

    protected override void OnInitialized()
    {
        // Subscribed once per component; Dispose removes the handler so the manager's event no
        // longer holds or calls into a disposed page.
        ConnectionManager.Changed += OnConnectionChanged;
    }

    public void Dispose()
    {
        ConnectionManager.Changed -= OnConnectionChanged;
    }

    /// <summary>
    /// A value that is not a GUID, such as an empty option, clears the selection.
    /// </summary>
    private void OnInstanceChanged(ChangeEventArgs e)
        => selectedInstanceId = Guid.TryParse(e.Value?.ToString(), out var id) ? id : null;

    /// <summary>
    /// Re-renders after the attempt so the connection status shown under the selector updates.
    /// </summary>
    private async Task RetryConnectionAsync(Guid id)
    {
        await ConnectionManager.ConnectAsync(id);
        await InvokeAsync(StateHasChanged);
    }

    private void OnConnectionChanged()
    {
        // Marshals the render onto the component's dispatcher because the event can be raised from
        // another context; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: instance chosen, instance connected, at
    /// least one column when a picker exists, required parameters filled, message-trace range. Only
    /// an Allowed license decision goes on to execute the report, store rows, derive result columns
    /// and default sort, refresh the history count and license state, and write an audit entry.
    /// </summary>
    private async Task RunReport()
    {
        // Cleared first so an earlier error does not linger beside a new attempt.
        runError = null;
        if (selectedInstanceId is null) { runError = "Please select an exchange instance."; return; }
        if (!ConnectionManager.IsConnected(selectedInstanceId.Value))
        {
            runError = "The selected Exchange instance is not connected yet. Wait until it shows Connected below the instance, or use Retry.";
            return;
        }

        if (HasColumnPicker && selectedColumnFields.Count == 0)
        {
            runError = "Select at least one column.";
            return;
        }

        // Collects labels rather than names for the message, for example "Required: Start date,
        // Mailbox".
        var missing = parameters.Where(p => p.Required && string.IsNullOrWhiteSpace(GetParam(p.Name))).Select(p => p.Label).ToList();
        if (missing.Count > 0) { runError = "Required: " + string.Join(", ", missing); return; }

        if (!TryValidateExoMessageTraceDateRange(out var messageTraceRangeError))
        {
            Toast.Error(messageTraceRangeError);
            return;
        }

        // Rendered before the awaits so the running state is visible while the gate check and
        // execution run.
        isRunning = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            var decision = await LicenseGate.CanRunReportAsync(report!.Id);
            if (decision != ReportRunDecision.Allowed)
            {
                // For the two Lc decisions the lock banner is refreshed instead of showing a
                // toast; the two trial-limit decisions show nothing here, and every other denial
                // gets a formatted toast.
                if (decision is ReportRunDecision.LcSignatureInvalid or ReportRunDecision.LcNameMismatch)
                {
                    await RefreshLicenseUiAsync(report!.Id);
                    return;
                }
                if (decision is not (ReportRunDecision.TrialDailyLimitReached or ReportRunDecision.TrialUnavailableReportLimitReached))
                    Toast.Error(UserFacingMessageFormatter.ForReportLicense(decision));
                return;
            }

            // Set before execution, so a run that throws still leaves the page in its has-run
            // state.
            hasRun = true;
            resultSearch = string.Empty;
            currentPage = 1;
            // A copy, so adding SelectedColumns never leaks into paramValues or the parameter
            // form.
            var invokeParams = new Dictionary<string, string>(paramValues, StringComparer.OrdinalIgnoreCase);
            if (HasColumnPicker)
                invokeParams["SelectedColumns"] = string.Join(",", selectedColumnFields);
            lastExecution = await ExecutionService.RunAsync(report!.Id, selectedInstanceId.Value, invokeParams);
            rows = lastExecution.GetRows();
            // This order matters: ApplyDefaultResultSort reads ResultColumns and
            // IsColumnInResults, which depend on the fields computed here.
            UpdateResultColumnsFromRows();
            ApplyDefaultResultSort();
            historyCount = await ExecutionService.CountForReportAsync(report!.Id);

            if (report is not null)
                await RefreshLicenseUiAsync(report.Id);

            var instanceName = instances.FirstOrDefault(i => i.Id == selectedInstanceId)?.Name;
            // Completed maps to Success and Failed to Failed; any other status is logged as
            // Warning and, like Failed, receives the generic failure text.
            var auditStatus = lastExecution.Status switch
            {
                "Completed" => AuditStatus.Success,
                "Failed" => AuditStatus.Failed,
                _ => AuditStatus.Warning
            };
            var auditMsg = auditStatus == AuditStatus.Success
                ? $"Completed — {lastExecution.RowCount} rows in {lastExecution.DurationMs} ms."
                : "Report run failed. See Application Errors for technical detail.";
            await AuditSvc.AppendAsync(AuditAction.ReportRun, auditStatus, report!.Name, auditMsg, instanceName: instanceName, durationMs: lastExecution.DurationMs);
        }
        catch (Exception ex)
        {
            // License exceptions show their own message as a toast; every other failure gets a
            // generic inline error, with the detail going only to the recorder.
            if (ex is ReportLicenseException rle)
                Toast.Error(rle.Message);
            else
                runError = "The report could not be executed.";

            try
            {
                await ErrorRecorder.RecordAsync("ReportRunner.RunReport", ex, $"report={report?.Code}, instance={selectedInstanceId}", CancellationToken.None);
            }
            catch
            {
                // Recorder must never mask the original error toast.
            }
        }
        finally { isRunning = false; }
    }

    /// <summary>
    /// Reloads license status, asks the gate about this report, and derives the lock flag and
    /// message. The two trial-limit decisions and the two Lc decisions lock the report, while any
    /// other denial leaves it unlocked here. The menu hub is notified on every call.
    /// </summary>
    private async Task RefreshLicenseUiAsync(Guid reportId)
    {
        licenseStatus = await LicenseGate.GetStatusAsync();
        var decision = await LicenseGate.CanRunReportAsync(reportId);

        isReportLocked = decision is ReportRunDecision.TrialDailyLimitReached or ReportRunDecision.TrialUnavailableReportLimitReached
            or ReportRunDecision.LcSignatureInvalid or ReportRunDecision.LcNameMismatch;
        reportLockMessage = isReportLocked ? ResolveReportLockMessage(licenseStatus, decision) : null;
        ReportMenuHub.NotifyLicenseChanged();
    }

    /// <summary>COM read failures are treated as locked; surface the concrete error when known.</summary>
    private static string ResolveReportLockMessage(ReportLicenseStatus status, ReportRunDecision decision)
    {
        // Under C# precedence the pattern groups first, so this reads as one of the two Lc
        // decisions and a non-blank ComErrorReason; that reason then replaces the formatted
        // message.
        if (decision is ReportRunDecision.LcSignatureInvalid or ReportRunDecision.LcNameMismatch
            && !string.IsNullOrWhiteSpace(status.ComErrorReason))
            return status.ComErrorReason!;

        return UserFacingMessageFormatter.ForReportLicense(decision);
    }

    private bool isReportLocked;
    private string? reportLockMessage;
    /// <summary>
    /// Replaced by RefreshLicenseUiAsync during load; until then the page renders with this
    /// Free-mode status.
    /// </summary>
    private ReportLicenseStatus licenseStatus = new(
        ReportLicenseMode.Free, true, 0, 10, 0, Array.Empty<Guid>());

    private void ToggleSort(string field)
    {
        // Clicking the current sort column flips the direction, while a different column starts
        // ascending.
        if (sortField == field) sortAsc = !sortAsc;
        else { sortField = field; sortAsc = true; }
        currentPage = 1;
    }

    private string GetSortIconClass(ColumnDefinition col)
    {
        if (sortAsc)
            return "la-sort-amount-asc";

        return "la-sort-amount-desc";
    }

    /// <summary>
    /// Picks the initial sort after rows change. Mailbox size sorts descending when the quota
    /// filter asks for the largest mailboxes or above 80%, and message count sorts descending for
    /// top-communicators reports. A preferred column counts only when it is sortable and present in
    /// the results; otherwise the next rule applies. History loads pass the stored run's quota
    /// status as the override.
    /// </summary>
    private void ApplyDefaultResultSort(string? quotaStatusOverride = null)
    {
        if (ShouldDefaultSortByMailboxUsageHighToLow(quotaStatusOverride))
        {
            var usageCol = columns.FirstOrDefault(c =>
                string.Equals(c.Field, "MailboxSize", StringComparison.OrdinalIgnoreCase) && c.Sortable);
            if (usageCol is not null && IsColumnInResults(usageCol.Field))
            {
                sortField = usageCol.Field;
                sortAsc = false;
                return;
            }
        }

        if (IsTopCommunicatorsReport)
        {
            var messageCountCol = columns.FirstOrDefault(c =>
                string.Equals(c.Field, "MessageCount", StringComparison.OrdinalIgnoreCase) && c.Sortable);
            if (messageCountCol is not null && IsColumnInResults(messageCountCol.Field))
            {
                sortField = messageCountCol.Field;
                sortAsc = false;
                return;
            }
        }

        // Falls back to the first sortable result column; with none, the grid stays unsorted.
        var first = ResultColumns.FirstOrDefault(c => c.Sortable);
        if (first is null)
        {
            sortField = string.Empty;
            sortAsc = true;
            return;
        }

        sortField = first.Field;
        // Date-like columns start descending so the newest rows come first: Timestamp sorts
        // descending, DisplayName ascending.
        sortAsc = !LooksLikeDateSortField(first);
    }

    /// <summary>
    /// Treats a column as a date when its type is "date", its field ends in Date or Time, or it is
    /// Timestamp or ReceivedTime. FormatCellDisplay uses the same test to pick timestamp
    /// formatting.
    /// </summary>
    private static bool LooksLikeDateSortField(ColumnDefinition col)
    {
        if (string.Equals(col.Type, "date", StringComparison.OrdinalIgnoreCase))
            return true;

        return col.Field.EndsWith("Date", StringComparison.OrdinalIgnoreCase)
            || col.Field.EndsWith("Time", StringComparison.OrdinalIgnoreCase)
            || string.Equals(col.Field, "Timestamp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(col.Field, "ReceivedTime", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsTopCommunicatorsReport
        => string.Equals(report?.Code, "exo-mailflow-top-communicators", StringComparison.OrdinalIgnoreCase)
           || string.Equals(report?.Code, "onprem-mailflow-top-communicators", StringComparison.OrdinalIgnoreCase);

    private bool ShouldDefaultSortByMailboxUsageHighToLow(string? quotaStatusOverride = null)
    {
        var status = quotaStatusOverride;
        // A non-null override, even an empty one, takes the place of the form's QuotaStatus; only
        // a null override reads the form.
        if (status is null && !paramValues.TryGetValue("QuotaStatus", out status))
            return false;
        if (string.IsNullOrWhiteSpace(status))
            return false;

        // Compared after trimming and ignoring case, so " above 80% " matches.
        status = status.Trim();
        return string.Equals(status, "Top 10 Largest Mailboxes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "Above 80%", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsColumnInResults(string field)
    {
        // Computed result fields decide when present; without them any field counts when there are
        // no rows, and otherwise the first row's keys decide.
        if (resultColumnFields.Count > 0)
            return resultColumnFields.Contains(field);

        return rows.Count == 0 || rows[0].ContainsKey(field);
    }

    /// <summary>
    /// Reads QuotaStatus from the run's stored parameter JSON. A missing or blank value gives null,
    /// and so does JSON that cannot deserialize into a string-to-string map, for example one
    /// holding a numeric value.
    /// </summary>
    private static string? TryGetQuotaStatusFromExecution(ReportExecutionDto? ex)
    {
        if (ex is null || string.IsNullOrWhiteSpace(ex.ParametersJson))
            return null;

        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(ex.ParametersJson);
            if (map is not null && map.TryGetValue("QuotaStatus", out var qs) && !string.IsNullOrWhiteSpace(qs))
                return qs;
        }
        catch
        {
            // ignore malformed parameter JSON
        }

        return null;
    }

    // ── Save / Export ──────────────────────────────────────────────────────────

    private async Task ToggleSave()
    {
        // Does nothing until a result exists. The flipped flag is written and the run re-read; if
        // the re-read returns null, the old object stays with its old IsSaved value.
        if (lastExecution is null) return;
        var newState = !lastExecution.IsSaved;
        await ExecutionService.MarkAsSavedAsync(lastExecution.Id, newState);
        var updated = await ExecutionService.GetByIdAsync(lastExecution.Id);
        lastExecution = updated ?? lastExecution;
        if (newState) Toast.Success("Result saved — visible in History.");
        else Toast.Info("Result unsaved.");
    }

    private async Task ExportCsv()
    {
        // Exports only the columns the grid shows, in ResultColumns order. The audit entry is
        // written before the file is built, and the UTF-8 text goes to the browser as base64
        // through downloadBase64File.
        if (lastExecution is null) return;
        await AuditSvc.AppendAsync(AuditAction.ReportExported, AuditStatus.Success, report!.Name,
            "Exported current grid as CSV.");
        var resultFields = ResultColumns.Select(c => c.Field).ToList();
        var csv = ReportExecutionService.ToCsv(lastExecution, resultFields);
        var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(csv));
        // The name uses the report code, or "report" when it is missing, plus the current UTC time
        // as yyyyMMdd_HHmmss.
        var filename = $"{report?.Code ?? "report"}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.csv";
        await JS.InvokeVoidAsync("downloadBase64File", base64, filename, "text/csv");
    }

    private async Task ExportPdf()
    {
        if (lastExecution is null) return;
        await AuditSvc.AppendAsync(AuditAction.ReportExported, AuditStatus.Success, report!.Name,
            "Exported current grid as PDF.");
        var pdf = ReportExecutionService.ToPdf(lastExecution, ResultColumns.Select(c => c.Field).ToList(), report?.Name);
        // An empty byte array means there is nothing to download; the audit entry has already been
        // written by then.
        if (pdf.Length == 0) return;

        var base64 = Convert.ToBase64String(pdf);
        var filename = $"{report?.Code ?? "report"}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.pdf";
        await JS.InvokeVoidAsync("downloadBase64File", base64, filename, "application/pdf");
    }

    private async Task ExportHistoryCsv(ReportExecutionDto ex)
    {
        // Unlike the grid export, columns come from the stored run's own first row: defined
        // columns found there in definition order, else its raw keys. A run with no rows falls
        // back to the service's overload without a field list.
        await AuditSvc.AppendAsync(AuditAction.ReportExported, AuditStatus.Success, report!.Name,
            $"Exported history run {ex.Id} as CSV.");
        // This local shadows the rows field, so the grid's current result is left untouched.
        var rows = ex.GetRows();
        IReadOnlyList<string>? csvFields = null;
        if (rows.Count > 0)
        {
            var keys = rows[0].Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            csvFields = columns.Where(c => keys.Contains(c.Field)).Select(c => c.Field).ToList();
            if (csvFields.Count == 0)
                csvFields = keys.ToList();
        }

        var csv = csvFields is { Count: > 0 }
            ? ReportExecutionService.ToCsv(ex, csvFields)
            : ReportExecutionService.ToCsv(ex);
        var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(csv));
        // Stamped with the run's start time rather than the current time.
        var filename = $"{report?.Code ?? "report"}_{ex.StartedUtc:yyyyMMdd_HHmmss}.csv";
        await JS.InvokeVoidAsync("downloadBase64File", base64, filename, "text/csv");
    }

    private async Task ExportHistoryPdf(ReportExecutionDto ex)
    {
        // Uses the same column rule as ExportHistoryCsv; the PDF title falls back to the run's
        // stored report name.
        await AuditSvc.AppendAsync(AuditAction.ReportExported, AuditStatus.Success, report!.Name,
            $"Exported history run {ex.Id} as PDF.");
        var rows = ex.GetRows();
        IReadOnlyList<string>? fields = null;
        if (rows.Count > 0)
        {
            var keys = rows[0].Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            fields = columns.Where(c => keys.Contains(c.Field)).Select(c => c.Field).ToList();
            if (fields.Count == 0)
                fields = keys.ToList();
        }

        var pdf = fields is { Count: > 0 }
            ? ReportExecutionService.ToPdf(ex, fields, report?.Name ?? ex.ReportName)
            : ReportExecutionService.ToPdf(ex, null, report?.Name ?? ex.ReportName);
        if (pdf.Length == 0) return;

        var base64 = Convert.ToBase64String(pdf);
        var filename = $"{report?.Code ?? "report"}_{ex.StartedUtc:yyyyMMdd_HHmmss}.pdf";
        await JS.InvokeVoidAsync("downloadBase64File", base64, filename, "application/pdf");
    }

    // ── History modal ──────────────────────────────────────────────────────────

    private List<ReportExecutionDto> historyItems = [];
    private bool showHistory;
    /// <summary>
    /// Shown on the history control; set at load, after each run and after each deletion.
    /// </summary>
    private int historyCount;

    private async Task OpenHistoryModal()
    {
        // Reloaded on every open, so the list reflects current storage.
        historyItems = (await ExecutionService.ListForReportAsync(report!.Id)).ToList();
        showHistory = true;
        await AuditSvc.AppendAsync(AuditAction.HistoryOpened, AuditStatus.Success, report.Name, "Opened execution history.");
    }

    /// <summary>
    /// Shows a stored run without executing it again; the default sort follows that run's own
    /// QuotaStatus, and the parameter form keeps its current values.
    /// </summary>
    private void LoadHistoryResult(ReportExecutionDto ex)
    {
        lastExecution = ex;
        rows = ex.GetRows();
        hasRun = true;
        resultSearch = string.Empty;
        currentPage = 1;
        UpdateResultColumnsFromRows();
        ApplyDefaultResultSort(TryGetQuotaStatusFromExecution(ex));
        showHistory = false;
        Toast.Info($"Loaded result from {UserPrefs.FormatDateTime(ex.StartedUtc)}.");
    }

    // ── Favorites ──────────────────────────────────────────────────────────────

    private async Task ToggleFavoriteAsync()
    {
        if (report is null) return;
        // The service returns the new state, and the toast text follows that state.
        isFavorite = await ReportNav.ToggleFavoriteAsync(report.Id);
        Toast.Success(isFavorite ? "Added to favorites." : "Removed from favorites.");
    }

    // ── Typography for results grid ────────────────────────────────────────────

    private string FormatCellDisplay(ColumnDefinition col, string raw)
    {
        // Integer numbers are grouped in the user's culture, so 1234567 shows as 1,234,567 under
        // en-US. Decimals parse invariantly and are cast to long, truncating toward zero, so 12.9
        // shows 12. Unparsable numbers are shown raw.
        if (string.Equals(col.Type, "number", StringComparison.OrdinalIgnoreCase))
        {
            if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var l))
                return l.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

            if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var dnum))
                return ((long)dnum).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

            return raw;
        }

        // Date-like columns get timestamp formatting; every other value goes through the user
        // preference formatter.
        if (LooksLikeDateSortField(col))
            return FormatTimestampWithSeconds(raw);

        return UserPrefs.FormatMaybeIso(raw);
    }

    /// <summary>dd/MMM/yyyy HH:mm:ss (24h) in local time.</summary>
    private static string FormatTimestampWithSeconds(string? raw)
    {
        // Blank input comes back unchanged, and null becomes an empty string.
        if (string.IsNullOrWhiteSpace(raw))
            return raw ?? string.Empty;

        var trimmed = raw.Trim();

        // Plain text values are not points in time (e.g. OriginalFrom, Comment).
        if (trimmed.Contains('@', StringComparison.Ordinal))
            return trimmed;

        // Tries invariant round-trip parsing first, so ISO text keeps its offset or UTC kind, then
        // falls back to the current culture; text that neither accepts is returned trimmed.
        if (!DateTimeOffset.TryParse(
                trimmed,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowLeadingWhite
                | System.Globalization.DateTimeStyles.AllowTrailingWhite
                | System.Globalization.DateTimeStyles.AllowInnerWhite
                | System.Globalization.DateTimeStyles.RoundtripKind,
                out var dto))
        {
            if (!DateTimeOffset.TryParse(trimmed, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dto))
                return trimmed;
        }

        // Converted to the process's local time zone; the invariant culture keeps month
        // abbreviations in English.
        return dto.ToLocalTime().ToString("dd/MMM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private async Task DeleteHistoryItem(ReportExecutionDto ex)
    {
        // Deletes from storage first, then drops the item from the open list and sets the count
        // from the list length. If the deleted run is the one on screen, its results are cleared.
        await ExecutionService.DeleteAsync(ex.Id);
        historyItems = historyItems.Where(x => x.Id != ex.Id).ToList();
        historyCount = historyItems.Count;
        if (lastExecution?.Id == ex.Id)
        {
            lastExecution = null; rows = []; hasRun = false;
        }
    }
}
