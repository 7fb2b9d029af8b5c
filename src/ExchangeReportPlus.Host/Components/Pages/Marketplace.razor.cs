/*
 * Shows a Blazor page that fetches report entries from a marketplace registry and lets the user
 * filter, install, update and uninstall them. LoadAsync fills three pieces of shared state from
 * MarketplaceService: the registry list, the installed version per report code, and the local
 * install and update timestamps. The render tree reads that state through the Filtered property.
 * Install and uninstall handlers change it, and the result is shown by the re-render that follows
 * each event callback. Uninstalling takes two steps: OpenUninstallConfirm stores a target and
 * opens a modal, and ConfirmUninstallAsync consumes that target.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Components.Shared;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Diagnostics;
using ExchangeReportPlus.Modules.DesignSystem;

namespace ExchangeReportPlus.Host.Components.Pages;

/// <summary>
/// Routed page component written straight against RenderTreeBuilder, so all markup and event wiring
/// live in BuildRenderTree instead of a .razor template.
/// </summary>
[Route("/marketplace")]
public class Marketplace : ComponentBase
{
    /// <summary>
    /// Cascaded from the surrounding layout when one is present; every use goes through a
    /// null-conditional call, so the page still renders without it.
    /// </summary>
    [CascadingParameter] private MainLayout? layout { get; set; }

    [Inject] private IHandledExceptionRecorder ErrorRecorder { get; set; } = null!;
    [Inject] private IUserPreferencesService UserPrefs { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private MarketplaceService MarketplaceSvc { get; set; } = null!;

    /// <summary>
    /// Registry entries from the last successful load; they are replaced as a whole on each load,
    /// never merged.
    /// </summary>
    private List<RegistryReportDto> available = new();
    /// <summary>
    /// Maps report code to installed version, where a null value means not installed. Uninstall
    /// writes null instead of removing the key, so every reader treats a missing key and a null
    /// value the same way.
    /// </summary>
    private Dictionary<string, string?> installedVersions = new();
    /// <summary>
    /// Local install timestamps per report code, refetched after each load, install and uninstall
    /// so the card footer dates stay current.
    /// </summary>
    private Dictionary<string, (DateTimeOffset FirstInstall, DateTimeOffset LastUpdate)> localInstallTimes = new();
    /// <summary>
    /// Starts true so the first render shows the skeleton cards, before OnInitializedAsync has
    /// fetched anything.
    /// </summary>
    private bool isLoading = true;
    private string? errorMessage;
    private string? registryUrl;
    /// <summary>
    /// Code of the report whose install or update is running; it disables that card's buttons and
    /// shows a spinner, and is cleared in a finally block.
    /// </summary>
    private string? installing;
    private string? uninstalling;
    /// <summary>
    /// Bound to the modal's IsOpen parameter. The modal can also reset it through IsOpenChanged,
    /// which leaves uninstallTarget set.
    /// </summary>
    private bool showUninstallConfirm;
    /// <summary>
    /// Report picked for uninstall while the modal is open; ConfirmUninstallAsync reads it and
    /// clears it.
    /// </summary>
    private RegistryReportDto? uninstallTarget;

    /// <summary>
    /// Empty strings mean no filter. The two select filters hold the option values exactly as the
    /// dropdowns submit them.
    /// </summary>
    private string filterSearch = string.Empty;
    private string filterCategory = string.Empty;
    private string filterInstalled = string.Empty;

    /// <summary>
    /// Builds a new filtered list on each access, so rendering the count, the empty check and the
    /// card loop each run the filters again against the current state.
    /// </summary>
    private IEnumerable<RegistryReportDto> Filtered
    {
        get
        {
            var list = available.AsEnumerable();
            // Case-insensitive substring match on name or description; whitespace-only input
            // counts as no search.
            if (!string.IsNullOrWhiteSpace(filterSearch))
                list = list.Where(r =>
                    r.Name.Contains(filterSearch, StringComparison.OrdinalIgnoreCase) ||
                    r.Description.Contains(filterSearch, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(filterCategory))
                list = list.Where(r => r.Category == filterCategory);
            // The status filter matches the literal option values from the second dropdown. For
            // example "update" keeps a report only if it is installed and its registry version
            // compares newer than the installed one.
            if (filterInstalled == "installed")
                list = list.Where(r => installedVersions.ContainsKey(r.Code) && installedVersions[r.Code] is not null);
            else if (filterInstalled == "available")
                list = list.Where(r => !installedVersions.ContainsKey(r.Code) || installedVersions[r.Code] is null);
            else if (filterInstalled == "update")
                list = list.Where(r => installedVersions.TryGetValue(r.Code, out var v) && v is not null
                    && IsNewerVersion(r.Version, v));
            // Materialised so callers get a finished list instead of a deferred query over fields
            // that may change later.
            return list.ToList();
        }
    }

    /// <summary>True when the registry version is semantically higher than the locally installed version.</summary>
    private static bool IsNewerVersion(string registryVersion, string installedVersion)
    {
        // A blank version on either side never counts as an update.
        if (string.IsNullOrWhiteSpace(registryVersion) || string.IsNullOrWhiteSpace(installedVersion))
            return false;
        // System.Version needs two to four numeric parts, so "1.10" against "1.9" parses and
        // returns true because 10 > 9. A single number such as "2" does not parse and drops to the
        // fallback below.
        if (System.Version.TryParse(registryVersion.Trim(), out var newer)
            && System.Version.TryParse(installedVersion.Trim(), out var older))
            return newer > older;

        // Fallback when versions are not parseable — ordinal string comparison.
        return string.Compare(registryVersion, installedVersion, StringComparison.OrdinalIgnoreCase) > 0;
    }

    /// <summary>
    /// Runs before OnInitializedAsync, so the layout gets its title and breadcrumb before the first
    /// await.
    /// </summary>
    protected override void OnInitialized()
    {
        layout?.SetPageTitle("Marketplace", new() { new("Marketplace", "/marketplace", true) });
    }

    /// <summary>
    /// Preferences are initialised before loading because the card footers format install dates
    /// through UserPrefs.FormatDateTime.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await UserPrefs.InitializeAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Serves as both the initial load and the handler for the Refresh and Try Again buttons.
    /// Setting isLoading and asking for a render first makes the skeleton appear again on a
    /// refresh, while the event callback's re-render afterwards shows the result.
    /// </summary>
    private async Task LoadAsync()
    {
        isLoading = true;
        errorMessage = null;
        StateHasChanged();

        try
        {
            // Fetched first and kept outside the try body's locals, so the error panel and the
            // error record can show which registry was used even if a later call fails.
            registryUrl = await MarketplaceSvc.GetEffectiveRegistryUrlAsync();
            available = await MarketplaceSvc.FetchAvailableAsync();
            // If any of these calls throws, the fields already assigned keep their new values and
            // the rest keep the previous ones; the page then shows only the error panel.
            localInstallTimes = await MarketplaceSvc.GetInstalledTimestampsByCodeAsync();

            // Check installed versions for all available reports
            var codes = available.Select(r => r.Code).ToList();
            // Starts one installed-version lookup per report code and awaits them together instead
            // of one after another.
            var versionTasks = codes.Select(c => MarketplaceSvc.GetInstalledVersionAsync(c));
            var versions = await Task.WhenAll(versionTasks);
            // Task.WhenAll returns results in input order, so pairing them with codes lines each
            // version up with its report. A duplicate code in the registry makes ToDictionary
            // throw, and that lands in the catch as a load error.
            installedVersions = codes.Zip(versions).ToDictionary(x => x.First, x => x.Second);
        }
        catch (Exception ex)
        {
            // A non-null errorMessage makes the render show the error card in place of the filter
            // bar and grid.
            errorMessage = "Unable to load reports from the registry.";
            // A failure while recording the error is swallowed, so it cannot replace the message
            // already set for the user.
            try { await ErrorRecorder.RecordAsync("Marketplace.LoadReports", ex, registryUrl); }
            catch { }
        }
        finally
        {
            // Cleared on success and on failure alike; the render then shows either the grid or
            // the error card.
            isLoading = false;
        }
    }

    /// <summary>
    /// Used for both first install and update. Setting the code before the first await lets the
    /// event re-render show the spinner and disable the card's buttons while the call runs.
    /// </summary>
    private async Task InstallAsync(RegistryReportDto report)
    {
        installing = report.Code;
        try
        {
            await MarketplaceSvc.InstallAsync(report);
            // Setting the registry version as installed makes IsNewerVersion compare equal
            // versions, so the card leaves the update state without a full reload.
            installedVersions[report.Code] = report.Version;
            // Runs only after a successful install, so the footer can show the new install and
            // update dates.
            localInstallTimes = await MarketplaceSvc.GetInstalledTimestampsByCodeAsync();
            Toast.Success($"\"{report.Name}\" installed successfully. It will appear in the navigation menu.");
        }
        catch (Exception ex)
        {
            Toast.Error("Install failed. See Application Errors for technical detail.");
            // The report code goes with the recorded exception as context, and a failure to record
            // is ignored like in LoadAsync.
            try { await ErrorRecorder.RecordAsync("Marketplace.InstallReport", ex, "code=" + report.Code); }
            catch { }
        }
        finally
        {
            // Cleared in finally, so a failed install re-enables the button.
            installing = null;
        }
    }

    /// <summary>
    /// Only opens the dialog; nothing is removed until the user confirms in the modal footer.
    /// </summary>
    private void OpenUninstallConfirm(RegistryReportDto report)
    {
        uninstallTarget = report;
        showUninstallConfirm = true;
    }

    /// <summary>
    /// Clears both the flag and the target, so the modal body renders empty the next time it is
    /// drawn.
    /// </summary>
    private void CancelUninstall()
    {
        showUninstallConfirm = false;
        uninstallTarget = null;
    }

    /// <summary>
    /// Returns silently if the dialog was closed without a target. The target is copied into a
    /// local before the fields are cleared, and the rest of the method works on that copy.
    /// </summary>
    private async Task ConfirmUninstallAsync()
    {
        if (uninstallTarget is null)
            return;
        var report = uninstallTarget;
        // Closing the dialog and setting the spinner code before the explicit render means the
        // modal disappears and the card shows progress before the service call is awaited.
        showUninstallConfirm = false;
        uninstallTarget = null;
        uninstalling = report.Code;
        StateHasChanged();
        try
        {
            await MarketplaceSvc.UninstallAsync(report);
            // Written as null instead of removed, which the filters and card flags read as not
            // installed.
            installedVersions[report.Code] = null;
            localInstallTimes = await MarketplaceSvc.GetInstalledTimestampsByCodeAsync();
            Toast.Success($"\"{report.Name}\" was uninstalled from this Host.");
        }
        catch (Exception ex)
        {
            Toast.Error("Uninstall failed. See Application Errors for technical detail.");
            try { await ErrorRecorder.RecordAsync("Marketplace.UninstallReport", ex, "code=" + report.Code); }
            catch { }
        }
        finally
        {
            uninstalling = null;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position so the diff can match
    /// frames between renders. Inside loops the same numbers repeat on each pass, as with the six
    /// skeleton cards.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component, separately from the layout
        // title set in OnInitialized.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, AppBranding.PageTitle("Marketplace"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n\r\n");

        // Header with refresh button
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center justify-content-between mb-6");
        builder.AddMarkupContent(6, "<div><h3 class=\"text-dark font-weight-bold mb-1\">Report Marketplace</h3>\r\n        <p class=\"text-muted font-size-sm mb-0\">Browse and install reports published by the DevWorkbench registry.</p></div>\r\n    ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-light-primary btn-sm font-weight-bold");
        // Bound to LoadAsync, so Refresh reloads everything; it is disabled while a load is
        // running.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(10, "disabled", isLoading);
        builder.AddMarkupContent(11, "<i class=\"flaticon2-reload icon-sm mr-1\"></i> Refresh\r\n    ");
        builder.CloseElement();
        builder.CloseElement();

        // Exactly one of three states is drawn: loading skeleton, error card, or filter bar with
        // results. Loading takes priority over an error.
        if (isLoading)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "row");
            for (var i = 0; i < 6; i++)
            {
                // Fixed placeholder markup repeated six times; none of it depends on data.
                builder.AddMarkupContent(14, "<div class=\"col-xl-4 col-lg-6 col-md-6 mb-6 d-flex flex-column\"><div class=\"card card-custom gutter-b erp-mkt-card erp-mkt-card--skeleton flex-fill\"><div class=\"card-body p-6 d-flex flex-column flex-grow-1\"><div class=\"erp-skeleton erp-skeleton--line mb-3\" style=\"width:70%\"></div>\r\n                        <div class=\"erp-skeleton erp-skeleton--line mb-2\" style=\"width:100%\"></div>\r\n                        <div class=\"erp-skeleton erp-skeleton--line mb-4\" style=\"width:85%\"></div>\r\n                        <div class=\"erp-skeleton erp-skeleton--badge\" style=\"width:90px\"></div></div></div></div>");
            }
            builder.CloseElement();
        }
        else if (errorMessage is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "card card-custom gutter-b");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card-body text-center py-10");
            builder.AddMarkupContent(19, "<span class=\"svg-icon svg-icon-5x svg-icon-danger mb-4 d-block\"><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"48\" height=\"48\" viewBox=\"0 0 24 24\"><path fill=\"#F64E60\" d=\"M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M13,17h-2v-2h2V17z M13,13h-2V7h2V13z\"></path></svg></span>\r\n            ");
            builder.AddMarkupContent(20, "<h5 class=\"font-weight-bold text-dark mb-2\">Registry Unreachable</h5>\r\n            ");
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "text-muted font-size-sm mb-4");
            builder.AddContent(23, errorMessage);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\r\n            ");
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "text-muted font-size-xs");
            builder.AddMarkupContent(27, "\r\n                Make sure the Developer Workbench is running at\r\n                ");
            builder.OpenElement(28, "code");
            // May render empty if the registry URL lookup itself failed before a value was
            // assigned.
            builder.AddContent(29, registryUrl);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n            ");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "btn btn-primary btn-sm font-weight-bold mt-4");
            // The retry button calls the same LoadAsync as Refresh, which clears errorMessage
            // before fetching again.
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddMarkupContent(34, "<i class=\"flaticon2-reload icon-sm mr-1\"></i> Try Again\r\n            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Filter bar
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "d-flex align-items-center flex-wrap mb-5 gap-3");
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "type", "text");
            builder.AddAttribute(39, "class", "form-control form-control-solid form-control-sm");
            builder.AddAttribute(40, "style", "max-width:220px");
            builder.AddAttribute(41, "placeholder", "Search report...");
            // One-way value plus an oninput handler, so filterSearch updates on each keystroke and
            // the event re-render refilters the list at once.
            builder.AddAttribute(42, "value", filterSearch);
            builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // A null event value becomes an empty string, which Filtered treats as no search.
                filterSearch = e.Value?.ToString() ?? string.Empty;
            }));
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n\r\n        ");

            builder.OpenElement(45, "select");
            builder.AddAttribute(46, "class", "form-control form-control-solid form-control-sm");
            builder.AddAttribute(47, "style", "max-width:180px");
            // Two-way binding written out by hand: FormatValue sets the displayed value and
            // CreateBinder writes the selected string back into filterCategory on change.
            builder.AddAttribute(48, "value", BindConverter.FormatValue(filterCategory));
            builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => filterCategory = value, filterCategory));
            // Tells the renderer that the onchange handler also updates the value attribute,
            // keeping the select in step with the bound field.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(50, "option");
            // A value attribute with no explicit value maps to the empty string, which Filtered
            // treats as all categories.
            builder.AddAttribute(51, "value");
            builder.AddContent(52, "All Categories");
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n            ");
            builder.OpenElement(54, "option");
            builder.AddAttribute(55, "value", "OnPrem");
            builder.AddContent(56, "Exchange Server");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n            ");
            builder.OpenElement(58, "option");
            builder.AddAttribute(59, "value", "ExchangeOnline");
            builder.AddContent(60, "Exchange Online");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n\r\n        ");

            builder.OpenElement(62, "select");
            builder.AddAttribute(63, "class", "form-control form-control-solid form-control-sm");
            builder.AddAttribute(64, "style", "max-width:160px");
            // Same manual binding as the category select; the option values "installed",
            // "available" and "update" must match the strings that Filtered checks.
            builder.AddAttribute(65, "value", BindConverter.FormatValue(filterInstalled));
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => filterInstalled = value, filterInstalled));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(67, "option");
            builder.AddAttribute(68, "value");
            builder.AddContent(69, "All Status");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n            ");
            builder.OpenElement(71, "option");
            builder.AddAttribute(72, "value", "installed");
            builder.AddContent(73, "Installed");
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n            ");
            builder.OpenElement(75, "option");
            builder.AddAttribute(76, "value", "available");
            builder.AddContent(77, "Not Installed");
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n            ");
            builder.OpenElement(79, "option");
            builder.AddAttribute(80, "value", "update");
            builder.AddContent(81, "Update Available");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n\r\n        ");

            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "text-muted font-size-sm ml-auto");
            // The count comes from the same Filtered evaluation that the grid below uses, so the
            // two always agree within one render.
            builder.AddContent(85, Filtered.Count());
            builder.AddContent(86, " report(s) found");
            builder.CloseElement();
            builder.CloseElement();

            // An empty result, whether from an empty registry or from the filters, shows the
            // no-match message instead of an empty row.
            if (!Filtered.Any())
            {
                builder.AddMarkupContent(87, "<div class=\"text-center py-10\"><i class=\"flaticon2-search-1 text-muted\" style=\"font-size:3rem\"></i>\r\n            <div class=\"text-muted font-weight-bold font-size-h6 mt-4\">No reports match your search</div></div>");
            }
            else
            {
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "row");
                foreach (var report in Filtered)
                {
                    // A missing key gives null, so reports not yet looked up count as not
                    // installed.
                    var installedVersion = installedVersions.GetValueOrDefault(report.Code);
                    var isInstalled = installedVersion is not null;
                    // The null-forgiving operator holds because isInstalled already guarantees
                    // installedVersion is non-null.
                    var hasUpdate = isInstalled && IsNewerVersion(report.Version, installedVersion!);
                    var isDeprecated = report.IsDeprecated;

                    builder.OpenElement(90, "div");
                    builder.AddAttribute(91, "class", "col-xl-4 col-lg-6 col-md-6 mb-6 d-flex flex-column");
                    builder.OpenElement(92, "div");
                    // The installed modifier class is added only for installed reports; otherwise
                    // an empty string leaves a double space in the class list.
                    builder.AddAttribute(93, "class", "card card-custom gutter-b erp-mkt-card " + (isInstalled ? "erp-mkt-card--installed" : "") + " flex-fill d-flex flex-column");
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "card-body p-6 d-flex flex-column flex-grow-1");

                    // Icon and status badges
                    builder.OpenElement(96, "div");
                    builder.AddAttribute(97, "class", "d-flex align-items-start justify-content-between mb-3");
                    builder.OpenElement(98, "div");
                    // Any category other than "OnPrem" gets the online icon and label, including
                    // categories missing from the filter dropdown.
                    builder.AddAttribute(99, "class", "erp-mkt-icon " + (report.Category == "OnPrem" ? "erp-mkt-icon--onprem" : "erp-mkt-icon--exo"));
                    if (report.Category == "OnPrem")
                    {
                        builder.AddMarkupContent(100, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"28\" height=\"28\" viewBox=\"0 0 24 24\" fill=\"none\"><path d=\"M20 4L4 4C2.9 4 2 4.9 2 6L2 18C2 19.1 2.9 20 4 20L20 20C21.1 20 22 19.1 22 18L22 6C22 4.9 21.1 4 20 4ZM4 6L20 6L20 8L4 8L4 6ZM4 10L8 10L8 12L4 12L4 10ZM10 10L14 10L14 12L10 12L10 10ZM4 14L8 14L8 16L4 16L4 14Z\" fill=\"currentColor\"></path></svg>");
                    }
                    else
                    {
                        builder.AddMarkupContent(101, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"28\" height=\"28\" viewBox=\"0 0 24 24\" fill=\"none\"><path d=\"M12 2C6.48 2 2 6.48 2 12C2 17.52 6.48 22 12 22C17.52 22 22 17.52 22 12C22 6.48 17.52 2 12 2ZM11 19.93C7.05 19.44 4 16.08 4 12C4 11.38 4.08 10.79 4.21 10.21L9 15L9 16C9 17.1 9.9 18 11 18L11 19.93ZM17.9 17.39C17.64 16.58 16.9 16 16 16L15 16L15 13C15 12.450 14.55 12 14 12L8 12L8 10L10 10C10.55 10 11 9.55 11 9L11 7L13 7C14.1 7 15 6.1 15 5L15 4.59C17.93 5.77 20 8.64 20 12C20 14.08 19.19 15.98 17.9 17.39Z\" fill=\"currentColor\"></path></svg>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(102, "\r\n                                ");
                    builder.OpenElement(103, "div");
                    builder.AddAttribute(104, "class", "d-flex flex-column align-items-end gap-1 flex-shrink-0");
                    // The badges are chosen in order: an update badge wins over Installed,
                    // Deprecated is added independently, and the registry version badge appears
                    // only when not installed or when an update exists.
                    if (hasUpdate)
                    {
                        builder.OpenElement(105, "span");
                        builder.AddAttribute(106, "class", "label label-light-warning label-inline font-weight-bold font-size-xs");
                        builder.AddMarkupContent(107, "\r\n                                            Update v");
                        builder.AddContent(108, report.Version);
                        builder.CloseElement();
                    }
                    else if (isInstalled)
                    {
                        builder.AddMarkupContent(109, "<span class=\"label label-light-success label-inline font-weight-bold font-size-xs\"><i class=\"flaticon2-check-mark icon-xs mr-1\"></i>Installed\r\n                                        </span>");
                    }
                    if (isDeprecated)
                    {
                        builder.AddMarkupContent(110, "<span class=\"label label-light-danger label-inline font-weight-bold font-size-xs\">\r\n                                            Deprecated\r\n                                        </span>");
                    }
                    if (!isInstalled || hasUpdate)
                    {
                        builder.OpenElement(111, "span");
                        builder.AddAttribute(112, "class", "label label-light label-inline font-size-xs text-muted");
                        builder.AddMarkupContent(113, "\r\n                                            Registry v");
                        builder.AddContent(114, report.Version);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(115, "\r\n                            \r\n\r\n                            \r\n                            ");

                    // Name, category and description
                    builder.OpenElement(116, "div");
                    builder.AddAttribute(117, "class", "mb-3 flex-grow-1");
                    builder.OpenElement(118, "h5");
                    builder.AddAttribute(119, "class", "font-weight-bolder text-dark mb-1");
                    builder.AddContent(120, report.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(121, "\r\n                                ");
                    builder.OpenElement(122, "div");
                    builder.AddAttribute(123, "class", "erp-mkt-category-badge mb-2");
                    if (report.Category == "OnPrem")
                    {
                        builder.AddMarkupContent(124, "<span class=\"label label-light-warning label-inline font-size-xs\">Exchange Server</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(125, "<span class=\"label label-light-primary label-inline font-size-xs\">Exchange Online</span>");
                    }
                    if (!string.IsNullOrEmpty(report.SubCategory))
                    {
                        builder.OpenElement(126, "span");
                        builder.AddAttribute(127, "class", "label label-light label-inline font-size-xs ml-1");
                        builder.AddContent(128, report.SubCategory);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(129, "\r\n                                ");
                    builder.OpenElement(130, "p");
                    builder.AddAttribute(131, "class", "text-muted font-size-sm erp-mkt-desc mb-0");
                    builder.AddContent(132, string.IsNullOrEmpty(report.Description) ? "No description available." : report.Description);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(133, "\r\n                            \r\n\r\n                            \r\n                            ");

                    // Footer: downloads, install dates and actions
                    builder.OpenElement(134, "div");
                    builder.AddAttribute(135, "class", "pt-3 border-top");
                    builder.OpenElement(136, "div");
                    builder.AddAttribute(137, "class", "text-muted font-size-xs mb-3");
                    builder.OpenElement(138, "div");
                    builder.AddMarkupContent(139, "<i class=\"flaticon2-group mr-1\"></i>");
                    builder.OpenElement(140, "strong");
                    builder.AddContent(141, report.UniqueClientInstallCount);
                    builder.CloseElement();
                    builder.AddContent(142, " downloads");
                    builder.CloseElement();
                    // Install dates appear only if the report is installed and the timestamps map
                    // has its code, so a lagging timestamps fetch just hides the line.
                    if (isInstalled && localInstallTimes.TryGetValue(report.Code, out var times))
                    {
                        builder.OpenElement(143, "div");
                        builder.AddAttribute(144, "class", "mt-1 text-dark-50");
                        builder.AddContent(145, "Installed on ");
                        builder.AddContent(146, UserPrefs.FormatDateTime(times.FirstInstall));
                        builder.AddContent(147, ", updated on ");
                        builder.AddContent(148, UserPrefs.FormatDateTime(times.LastUpdate));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(149, "\r\n                                ");
                    builder.OpenElement(150, "div");
                    builder.AddAttribute(151, "class", "d-flex align-items-center justify-content-between flex-wrap gap-2");

                    builder.OpenElement(152, "div");
                    builder.AddAttribute(153, "class", "d-flex align-items-center");
                    // Installed deprecated reports get no uninstall link; only installed,
                    // non-deprecated ones do.
                    if (isInstalled && !isDeprecated)
                    {
                        builder.OpenElement(154, "button");
                        builder.AddAttribute(155, "type", "button");
                        builder.AddAttribute(156, "class", "btn btn-link p-0 border-0 shadow-none font-weight-normal text-muted");
                        builder.AddAttribute(157, "style", "font-size:0.72rem;line-height:1.2;");
                        builder.AddAttribute(158, "title", "Uninstall this report.");
                        // Disabled only for the card being uninstalled, and the Blazor renderer
                        // drops the disabled attribute when the value is false.
                        builder.AddAttribute(159, "disabled", uninstalling == report.Code);
                        // Opens the confirmation modal instead of uninstalling directly; the
                        // lambda captures this pass's report.
                        builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUninstallConfirm(report)));
                        if (uninstalling == report.Code)
                        {
                            builder.AddMarkupContent(161, "<span class=\"spinner-border spinner-border-sm mr-1 align-middle\"></span>");
                        }
                        builder.AddMarkupContent(162, "                                                Uninstall\r\n                                            ");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(163, "\r\n                                    ");

                    builder.OpenElement(164, "div");
                    builder.AddAttribute(165, "class", "d-flex align-items-center");
                    // Action selection: Update for a non-deprecated report with a newer version,
                    // otherwise Open for any installed report (deprecated ones included),
                    // otherwise a disabled placeholder for deprecated reports, otherwise Install.
                    if (hasUpdate && !isDeprecated)
                    {
                        builder.OpenElement(166, "button");
                        builder.AddAttribute(167, "class", "btn btn-sm btn-warning font-weight-bold");
                        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InstallAsync(report)));
                        // Disabled while this card is installing or uninstalling, so the two
                        // operations cannot start at the same time on one report.
                        builder.AddAttribute(169, "disabled", installing == report.Code || uninstalling == report.Code);
                        if (installing == report.Code)
                        {
                            builder.AddMarkupContent(170, "<span class=\"spinner-border spinner-border-sm mr-1\"></span>");
                        }
                        builder.AddMarkupContent(171, "                                                Update\r\n                                            ");
                        builder.CloseElement();
                    }
                    else if (isInstalled)
                    {
                        // A plain link to the report's client URL; no handler runs, so the click
                        // navigates away from the page.
                        builder.OpenElement(172, "a");
                        builder.AddAttribute(173, "class", "btn btn-sm btn-light-primary font-weight-bold");
                        builder.AddAttribute(174, "href", report.ClientReportUrl);
                        builder.AddMarkupContent(175, "\r\n                                                Open\r\n                                            ");
                        builder.CloseElement();
                    }
                    else if (isDeprecated)
                    {
                        // Static markup with no handler, so a deprecated report that is not
                        // installed can never be installed from here.
                        builder.AddMarkupContent(176, "<button type=\"button\" class=\"btn btn-sm btn-light-secondary font-weight-bold\" disabled title=\"Deprecated reports cannot be installed from the marketplace.\">\r\n                                                Install unavailable\r\n                                            </button>");
                    }
                    else
                    {
                        // Calls the same InstallAsync as the Update button; only the styling and
                        // label differ.
                        builder.OpenElement(177, "button");
                        builder.AddAttribute(178, "class", "btn btn-sm btn-primary font-weight-bold");
                        builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InstallAsync(report)));
                        builder.AddAttribute(180, "disabled", installing == report.Code || uninstalling == report.Code);
                        if (installing == report.Code)
                        {
                            builder.AddMarkupContent(181, "<span class=\"spinner-border spinner-border-sm mr-1\"></span>");
                        }
                        builder.AddMarkupContent(182, "                                                Install\r\n                                            ");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // Uninstall confirmation dialog
        builder.OpenComponent<AppModal>(183);
        // The modal is drawn after the three-state body, so it exists in every state, and its
        // visibility follows showUninstallConfirm alone.
        builder.AddComponentParameter(184, "Title", "Uninstall report?");
        builder.AddComponentParameter(185, "Size", "md");
        builder.AddComponentParameter(186, "IsOpen", showUninstallConfirm);
        // Lets the modal close itself through this flag without going through CancelUninstall, so
        // uninstallTarget stays set until the next open or confirm.
        builder.AddComponentParameter(187, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool value) => showUninstallConfirm = value));
        builder.AddAttribute(188, "BodyContent", (RenderFragment)(body =>
        {
            // The body renders only while a target is set, so after cancel or confirm the modal
            // content is empty.
            if (uninstallTarget is not null)
            {
                body.OpenElement(189, "p");
                body.AddAttribute(190, "class", "font-weight-bolder text-dark mb-3");
                body.AddMarkupContent(191, "\r\n                Uninstall ");
                body.OpenElement(192, "strong");
                body.AddContent(193, uninstallTarget.Name);
                body.CloseElement();
                body.AddMarkupContent(194, " from this Host?\r\n            ");
                body.CloseElement();
                body.AddMarkupContent(195, "\r\n            ");
                body.AddMarkupContent(196, "<p class=\"text-dark-75 font-size-sm mb-2\">\r\n                This removes the report from the navigation menu and you will not be able to open or run it until you install it again from the Marketplace.\r\n                Saved filter presets for this report on this Host (if any) will be cleared.\r\n            </p>\r\n            ");
                body.AddMarkupContent(197, "<p class=\"text-danger font-size-sm font-weight-bold mb-0\">\r\n                Past execution records remain listed but show <span class=\"text-nowrap\">[Uninstalled]</span> with disabled actions until you reinstall — treat removal as permanent from a day-to-day workflow perspective.\r\n            </p>");
            }
        }));
        builder.AddAttribute(198, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(199, "button");
            footer.AddAttribute(200, "type", "button");
            footer.AddAttribute(201, "class", "btn btn-light font-weight-bold mr-2");
            // Cancel goes through CancelUninstall, which clears the target as well as closing the
            // dialog.
            footer.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelUninstall));
            footer.AddContent(203, "Cancel");
            footer.CloseElement();
            footer.AddMarkupContent(204, "\r\n        ");
            footer.OpenElement(205, "button");
            footer.AddAttribute(206, "type", "button");
            footer.AddAttribute(207, "class", "btn btn-danger font-weight-bold");
            // Confirm runs ConfirmUninstallAsync, which does nothing if the target was already
            // cleared.
            footer.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmUninstallAsync));
            footer.AddMarkupContent(209, "\r\n            Yes, uninstall\r\n        ");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }
}
