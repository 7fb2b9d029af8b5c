/*
 * Blazor page at /instances that keeps an in-memory copy of the stored Exchange connections,
 * filters, sorts and pages that copy, and drives the add, edit, test, reconnect, set-default and
 * delete actions through InstancesService and the connection manager. Rendering is written by hand
 * in BuildRenderTree and its helper methods, which read the same private fields the event handlers
 * change, so each handler only updates state and the next render reflects it. The add/edit form
 * has a required order: Test Connection must succeed on the current form data, which sets
 * testSuccess, before SaveAsync will persist, and any field edit clears that flag again. Exchange
 * Online entries also carry certificate state (uploaded file, generated PFX, password) in the form
 * model between these steps, and outcomes are appended to the audit log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Components.Shared;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure;
using ExchangeReportPlus.Infrastructure.Connectivity;
using ExchangeReportPlus.Infrastructure.Diagnostics;
using ExchangeReportPlus.Infrastructure.PowerShell;
using ExchangeReportPlus.Infrastructure.Security;
using ExchangeReportPlus.Modules.DesignSystem;
using ExchangeReportPlus.Modules.Instances;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ExchangeReportPlus.Host.Components.Pages;

/// <summary>
/// Lists stored connections (name, type, host/tenant...), supports Add/Edit modes
/// with dynamic on-prem vs online form fields, Test Connectivity, and a
/// Details modal for reviewing a single instance.
/// </summary>
[Route("/instances")]
public class Instances : ComponentBase
{
    /// <summary>
    /// Cascaded from the surrounding layout; it is null when the page is rendered outside
    /// MainLayout, and OnInitialized then skips setting the title and breadcrumbs.
    /// </summary>
    [CascadingParameter]
    private MainLayout? layout { get; set; }

    /// <summary>
    /// Used only by ReconnectAsync to rebuild the live session for one instance and read back its
    /// resulting state.
    /// </summary>
    [Inject] private IInstanceConnectionManager ConnectionManager { get; set; } = default!;
    /// <summary>
    /// NotifyReportsChanged is called after a successful save or delete, because the set of
    /// instances has changed.
    /// </summary>
    [Inject] private IReportMenuRefreshHub ReportMenuHub { get; set; } = default!;
    /// <summary>
    /// Formats UpdatedUtc for both the table rows and the details modal, so both places show the
    /// same date format.
    /// </summary>
    [Inject] private IUserPreferencesService UserPrefs { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Every RecordAsync call on this recorder is wrapped in its own try/catch, so a failure while
    /// recording never replaces the toast or banner the user sees.
    /// </summary>
    [Inject] private IHandledExceptionRecorder ErrorRecorder { get; set; } = default!;
    [Inject] private AuditLogService AuditSvc { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    /// <summary>
    /// GenerateAndSave is called synchronously from GenerateCertificateAsync; its PFX path,
    /// password and public .cer bytes are copied into the form model.
    /// </summary>
    [Inject] private ExchangeOnlineCertificateGenerator CertGenerator { get; set; } = default!;
    /// <summary>
    /// SaveToTempAsync is used for the connection test and SaveAsync for the real save, so an
    /// uploaded file is only stored under the instance id once the save runs.
    /// </summary>
    [Inject] private CertificateStorageService CertStore { get; set; } = default!;
    [Inject] private InstancesService InstancesService { get; set; } = default!;

    // ------------------------------------------------------------- lifecycle state
    private List<ExchangeInstanceDto> allInstances = new();
    /// <summary>
    /// Derived list rebuilt only by ApplyFiltersAndSort from allInstances; the header count, the
    /// pagination total and PagedInstances all read from it, so it is never edited directly.
    /// </summary>
    private List<ExchangeInstanceDto> filteredInstances = new();

    // filter state
    private string filterName = string.Empty;
    /// <summary>
    /// Compared by exact equality with Type, so only "OnPrem" or "ExchangeOnline" select anything;
    /// empty or whitespace turns the type filter off.
    /// </summary>
    private string filterType = string.Empty; // "" = all

    // sort state
    private string sortField = "Name"; // "Name" | "UpdatedUtc"
    /// <summary>
    /// Any sortField value other than "UpdatedUtc" falls through to ordering by Name; SetSort flips
    /// this flag when the same column is clicked again.
    /// </summary>
    private bool sortAsc = true;

    // pagination state
    private int currentPage = 1;
    /// <summary>
    /// Changed only through the pagination component; a new size also resets currentPage to 1 so
    /// the view cannot land past the last page.
    /// </summary>
    private int pageSize = 10;

    /// <summary>
    /// One-based page window over filteredInstances: for currentPage 3 and pageSize 10 it skips 20
    /// rows and takes the next 10, giving rows 21 to 30.
    /// </summary>
    private IEnumerable<ExchangeInstanceDto> PagedInstances =>
        filteredInstances.Skip((currentPage - 1) * pageSize).Take(pageSize);

    /// <summary>
    /// One model object is reused for every Add and Edit opening; OpenAddModal resets it fully,
    /// while OpenEditModal assigns only the shared fields and those of the instance's own type, so
    /// the other type's fields keep whatever they last held.
    /// </summary>
    private readonly InstanceFormModel formModel = new();

    /// <summary>Instances whose connectivity test is currently in progress.</summary>
    private readonly HashSet<Guid> testingIds = new();

    /// <summary>Instances whose live session reconnect is currently in progress.</summary>
    private readonly HashSet<Guid> reconnectingIds = new();

    private bool showFormModal;
    private bool showSetupGuide;
    /// <summary>
    /// While true, both the Test Connection and the Save/Update buttons are disabled and Save shows
    /// a spinner.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// While true, the Test Connection button is disabled and shows a spinner instead of its icon.
    /// </summary>
    private bool isTesting;
    /// <summary>
    /// Disables the Generate button and swaps its icon for a spinner while GenerateCertificateAsync
    /// runs.
    /// </summary>
    private bool isGeneratingCert;
    private string? bannerMessage;          // null = no banner shown
    private bool bannerIsSuccess;           // true = green success banner
    private bool testSuccess;               // true = current form data passed connectivity test
    private bool pendingScrollToBanner;     // deferred scroll-to-top after modal open / banner update
    private Guid? editingId;                // null = Add mode, Guid = Edit mode

    /// <summary>
    /// Written back by the details modal through IsOpenChanged and by its Close button.
    /// </summary>
    private bool showDetailModal;
    /// <summary>
    /// Holds the row object captured when the modal was opened; LoadAsync replaces the list but not
    /// this reference, so the modal shows the values as they were at opening time.
    /// </summary>
    private ExchangeInstanceDto? detailInstance;

    /// <summary>
    /// The row whose Id matches gets the erp-row-highlight class; SaveAsync sets it and
    /// ClearHighlightAfterDelay resets it to null.
    /// </summary>
    private Guid? highlightedId;

    // delete confirm state
    private bool showDeleteConfirm;
    /// <summary>
    /// Id and name are captured when the dialog opens, so ConfirmDeleteAsync and its audit entry
    /// refer to that row even if the list reloads meanwhile.
    /// </summary>
    private Guid deleteConfirmId;
    private string deleteConfirmName = string.Empty;

    // ----------------------------------------------------------- lifecycle methods

    protected override void OnInitialized()
    {
        // Runs synchronously before the first render, so the title and breadcrumbs appear without
        // waiting for the instance list to load.
        layout?.SetPageTitle("Exchange Instances",
            new BreadcrumbItem("Configuration", "#"),
            new BreadcrumbItem("Exchange Instances", "/instances", IsActive: true));
    }

    /// <summary>
    /// The component renders once when LoadAsync first yields, so the empty "No instances found"
    /// state can flash before the data arrives.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => await LoadAsync();

    /// <summary>
    /// Performs the scroll requested by ShowBanner; the JS call must wait until after render,
    /// because the banner element only exists once the render that added it has completed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Most renders have no pending request and return here without any JS interop.
        if (!pendingScrollToBanner)
            return;

        // Cleared before the call so each ShowBanner request produces exactly one scroll attempt,
        // even if the interop call fails.
        pendingScrollToBanner = false;

        try
        {
            // Scroll the modal body to the top so the banner is visible.
            await JS.InvokeVoidAsync("erpModal.scrollBodyToTop");
        }
        catch (InvalidOperationException)
        {
            // This page can be disposed while a deferred scroll is pending; benign.
        }
        catch (JSException)
        {
            // A pending scroll can resolve after the page is disposed; benign.
        }
    }

    /// <summary>
    /// All form-level success and failure messages pass through here; setting pendingScrollToBanner
    /// makes the next OnAfterRenderAsync scroll the modal body up to where the banner is drawn.
    /// </summary>
    private void ShowBanner(string message, bool isSuccess)
    {
        bannerMessage = message;
        bannerIsSuccess = isSuccess;
        pendingScrollToBanner = true;
    }

    /// <summary>
    /// Only the null check on bannerMessage controls rendering, so bannerIsSuccess is left as is.
    /// </summary>
    private void ClearBanner() => bannerMessage = null;

    /// <summary>
    /// Replaces the whole local list from the service and reapplies filter and sort, which also
    /// resets to page 1; the filter panel's Search action calls this too, so typed filters take
    /// effect only through here or ApplyPreset and ResetFilters.
    /// </summary>
    private async Task LoadAsync()
    {
        // The list returned by the service is copied into a new List, so later filtering never
        // touches what the service handed back.
        var list = await InstancesService.ListAsync();
        allInstances = list.ToList();
        ApplyFiltersAndSort();
    }

    /// <summary>Counts instances of a given type — used to disable toggling the last Exchange instance.</summary>
    private int CountInstancesOfType(string type) => allInstances.Count(i => i.Type == type);

    /// <summary>
    /// Handles the Default switch in a row; the event value is read as a nullable bool, with
    /// anything null treated as unchecked.
    /// </summary>
    private async Task OnDefaultToggledAsync(ExchangeInstanceDto inst, ChangeEventArgs e)
    {
        // Only switching a non-default instance on has an effect; turning the default off is ignored.
        var isChecked = (bool?)e.Value ?? false;
        // Unchecking, or re-checking a row that is already default, returns without a call, so the
        // only way to move the default is to switch another instance on.
        if (!isChecked || inst.IsDefault)
            return;

        // A false result is reported as "Instance not found.", for example when the row was
        // deleted elsewhere after the list loaded.
        var ok = await InstancesService.SetDefaultAsync(inst.Id);
        if (ok)
        {
            await AuditSvc.AppendAsync(AuditAction.InstanceUpdated, AuditStatus.Success,
                inst.Name, $"Set as default {InstanceTypeDisplayName(inst.Type)} instance.",
                instanceName: inst.Name);
            // Reloading makes every row show the default flags as now stored, rather than patching
            // the local copy.
            await LoadAsync();
            Toast.Success($"{inst.Name} is now the default instance.");
        }
        else
        {
            Toast.Error("Instance not found.");
        }
    }

    /// <summary>
    /// Builds filteredInstances from allInstances in three steps (name filter, type filter,
    /// ordering) and always returns to page 1, so a page number valid for the old result cannot
    /// point past the new one.
    /// </summary>
    private void ApplyFiltersAndSort()
    {
        IEnumerable<ExchangeInstanceDto> result = allInstances;

        // Case-insensitive substring match on the untrimmed filter text: "hq" matches "HQ
        // Exchange", but " hq" with a leading space does not.
        if (!string.IsNullOrWhiteSpace(filterName))
            result = result.Where(i => i.Name.Contains(filterName, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(filterType))
            result = result.Where(i => i.Type == filterType);

        // Example: sortField "UpdatedUtc" with sortAsc false lists the most recently updated
        // instance first; any other field name orders by Name.
        result = sortField switch
        {
            "UpdatedUtc" => sortAsc ? result.OrderBy(i => i.UpdatedUtc) : result.OrderByDescending(i => i.UpdatedUtc),
            _ => sortAsc ? result.OrderBy(i => i.Name) : result.OrderByDescending(i => i.Name)
        };

        // Materialised once so the count, the pagination total and each page read the same
        // snapshot instead of re-running the query.
        filteredInstances = result.ToList();
        currentPage = 1;
    }

    /// <summary>
    /// Clears both filters and reapplies them at once, without reloading from the service.
    /// </summary>
    private void ResetFilters()
    {
        filterName = string.Empty;
        filterType = string.Empty;
        ApplyFiltersAndSort();
    }

    /// <summary>
    /// The "name" and "type" keys must match those read in ApplyPreset, so that presets saved
    /// through the filter panel restore the same fields.
    /// </summary>
    private Dictionary<string, string> GetFilterValues() => new()
    {
        ["name"] = filterName,
        ["type"] = filterType
    };

    /// <summary>
    /// A preset missing a key falls back to empty, which turns that filter off instead of failing.
    /// </summary>
    private void ApplyPreset(Dictionary<string, string> values)
    {
        filterName = values.GetValueOrDefault("name", string.Empty);
        filterType = values.GetValueOrDefault("type", string.Empty);
        ApplyFiltersAndSort();
    }

    /// <summary>
    /// Clicking the active column toggles direction; another column becomes active in ascending
    /// order. Example: Name ascending, click Name, gives Name descending; then click Last Updated,
    /// gives UpdatedUtc ascending.
    /// </summary>
    private void SetSort(string field)
    {
        if (sortField == field)
            sortAsc = !sortAsc;
        else { sortField = field; sortAsc = true; }

        ApplyFiltersAndSort();
    }

    /// <summary>
    /// Only the active sort column is drawn in the primary colour; the others are muted.
    /// </summary>
    private string SortClass(string field) => sortField == field ? "text-primary" : "text-muted";
    /// <summary>
    /// Inactive columns show the neutral sort icon, and the active one shows up or down according
    /// to sortAsc.
    /// </summary>
    private string SortIcon(string field) => sortField != field
        ? "flaticon2-sort"
        : (sortAsc ? "flaticon2-up" : "flaticon2-down");

    // ------------------------------------------------------------ modal open/close

    private void OpenAddModal()
    {
        // A null editingId is what every other method reads as Add mode.
        editingId = null;
        formModel.Reset();
        // A fresh id is assigned up front so a certificate generated before saving, the stored
        // upload and the created row all share the same id through ResolveInstanceId and
        // CreateAsync.
        formModel.PendingInstanceId = Guid.NewGuid();
        ClearBanner();
        // A new form has not been tested yet, so Save stays disabled until Test Connection passes.
        testSuccess = false;
        showFormModal = true;
    }

    /// <summary>
    /// Copies a stored instance into the shared form model in place; Type is shown read-only in
    /// Edit mode, so only the field block of this instance's type is filled.
    /// </summary>
    private void OpenEditModal(ExchangeInstanceDto inst)
    {
        editingId = inst.Id;
        formModel.Name = inst.Name;
        formModel.Type = inst.Type;

        // Any type other than "OnPrem" is read as Exchange Online here.
        if (inst.Type == "OnPrem")
        {
            var onPrem = inst.AsOnPrem();
            // Default RPS host = legacy domain controller when RPS host was not stored (legacy rows).
            if (string.IsNullOrWhiteSpace(onPrem.RemotePowerShellHost))
            {
                // For rows without a stored remote PowerShell host, the domain controller value
                // moves into the Exchange server field and the DC field starts empty, so the next
                // test can detect it.
                formModel.RemotePowerShellHost = HostOnly(onPrem.DomainController);
                formModel.DomainController = string.Empty;
            }
            else
            {
                formModel.RemotePowerShellHost = HostOnly(onPrem.RemotePowerShellHost);
                formModel.DomainController = HostOnly(onPrem.DomainController);
            }
            // Values stored as "https://..." imply a secure (validated) connection.
            formModel.UseSecureConnection = onPrem.UseSecureConnection
                || onPrem.DomainController.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || onPrem.RemotePowerShellHost.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            // The password is never loaded back; a blank password in Edit mode passes validation,
            // and the field label reads "leave blank to keep current".
            formModel.Username = onPrem.Username;
            formModel.Password = string.Empty; // never pre-fill secret
            formModel.RootOu = onPrem.RootOu ?? string.Empty;
        }
        else
        {
            var online = inst.AsExchangeOnline();
            formModel.TenantName = online.TenantName;
            // ClientId and TenantName are loaded so that Test and Save work in Edit mode without
            // retyping them.
            formModel.ClientId = online.ClientId;
            // The stored certificate path stays in ExistingCertPath, which lets an edit with no
            // new upload pass ValidateExchangeOnlineCertificate and keep the current certificate.
            formModel.ExistingCertPath = online.CertificatePath;
            formModel.CertFile = null;
            formModel.CertPassword = string.Empty;
            // Edit always opens in "Existing" mode with no pending upload or generated preview,
            // whatever source produced the stored certificate.
            formModel.CertSource = "Existing";
            formModel.CertGenerated = false;
            formModel.GeneratedCerBytes = null;
            // Regenerating during an edit then writes the certificate under the existing instance
            // id.
            formModel.PendingInstanceId = inst.Id;
        }

        // Banner and test state from any earlier form session are dropped, so a previous pass does
        // not carry over to this instance.
        ClearBanner();
        testSuccess = false;
        showFormModal = true;
    }

    /// <summary>
    /// Opens the read-only details view; no data is fetched, the modal renders the row object
    /// passed in.
    /// </summary>
    private void OpenDetailModal(ExchangeInstanceDto inst)
    {
        detailInstance = inst;
        showDetailModal = true;
    }

    /// <summary>
    /// Only hides the modal and clears banner and test state; the form model keeps its values until
    /// the next OpenAddModal or OpenEditModal overwrites them.
    /// </summary>
    private void CloseFormModal()
    {
        showFormModal = false;
        ClearBanner();
        testSuccess = false;
    }

    /// <summary>
    /// Any change to the connection details requires a fresh test - clears the "passed" state.
    /// </summary>
    private void InvalidateConnectionTest()
    {
        // With testSuccess false, the footer Save button is disabled and SaveAsync refuses to
        // persist.
        testSuccess = false;
        ClearBanner();
    }

    /// <summary>
    /// Custom certificate upload — a new file requires a fresh connection test.
    /// </summary>
    private void OnCertFileSelected(InputFileChangeEventArgs e)
    {
        // Only the browser file handle is kept; its contents are read when Test Connection or Save
        // writes it to disk.
        formModel.CertFile = e.File;
        InvalidateConnectionTest();
    }

    /// <summary>
    /// Opens the Exchange Online setup guide; if it is already open it is closed first, and
    /// InvokeAsync(StateHasChanged) renders that closed state before it is reopened.
    /// </summary>
    private async Task OpenSetupGuide()
    {
        // Close-then-open reopens the guide modal from the start.
        if (showSetupGuide)
        {
            showSetupGuide = false;
            await InvokeAsync(StateHasChanged);
        }

        showSetupGuide = true;
    }

    /// <summary>
    /// Radio handler for the certificate source; "Existing" shows the upload input, while any other
    /// value ("Generated") shows the generate controls.
    /// </summary>
    private void SetCertSource(string source)
    {
        formModel.CertSource = source;
        if (source == "Existing")
        {
            // Abandon any generated preview, but keep a cert bound to this instance for Edit.
            formModel.GeneratedCerBytes = null;
            // In Add mode a generated certificate is dropped completely when going back to upload;
            // in Edit mode the stored path and password stay bound to the instance.
            if (!editingId.HasValue)
            {
                formModel.CertGenerated = false;
                formModel.ExistingCertPath = string.Empty;
                formModel.CertPassword = string.Empty;
            }
        }
        else
        {
            // Choosing Generated drops a pending upload, so test and save use the generated PFX
            // path instead of the file.
            formModel.CertFile = null;
        }

        // Switching source changes which certificate would be used, so any earlier pass no longer
        // applies.
        InvalidateConnectionTest();
    }

    /// <summary>Stable id for this instance's custom certificate until the row is saved.</summary>
    private Guid ResolveInstanceId() => editingId ?? formModel.PendingInstanceId ?? Guid.NewGuid();

    /// <summary>
    /// Creates a new certificate for the instance and stores the resulting PFX path, password and
    /// public .cer bytes in the form model; a Regenerate replaces all three.
    /// </summary>
    private async Task GenerateCertificateAsync()
    {
        isGeneratingCert = true;
        ClearBanner();
        try
        {
            var instanceId = ResolveInstanceId();
            // Storing the resolved id keeps repeated generations and the later CreateAsync on the
            // same id, even if PendingInstanceId was null.
            formModel.PendingInstanceId = instanceId;
            // With a blank Friendly Name the certificate is labelled "Instance"; otherwise the
            // trimmed name is used.
            var displayName = string.IsNullOrWhiteSpace(formModel.Name) ? "Instance" : formModel.Name.Trim();

            var cert = CertGenerator.GenerateAndSave(instanceId, displayName);
            formModel.ExistingCertPath = cert.PfxPath;
            formModel.CertPassword = cert.Password;
            formModel.GeneratedCerBytes = cert.PublicCerBytes;
            formModel.CertGenerated = true;
            // A generated certificate replaces any pending upload, so the test and save paths do
            // not pick up the file.
            formModel.CertFile = null;
            Toast.Success("Certificate generated. Download the .cer file and upload it to Entra ID.");
            // The new certificate still has to be uploaded to the app registration, so a fresh
            // test is required.
            InvalidateConnectionTest();
        }
        catch (Exception ex)
        {
            // Only a generic message is shown; the exception detail goes to the error recorder
            // with the instance id.
            ShowBanner("Could not generate the certificate.", false);
            try
            {
                await ErrorRecorder.RecordAsync("Instances.GenerateCertificate", ex, ResolveInstanceId().ToString());
            }
            catch
            {
                // Best-effort error recording on the UI
            }
        }
        finally
        {
            // Runs on both paths so the Generate button is enabled again after success or failure.
            isGeneratingCert = false;
        }
    }

    /// <summary>
    /// Sends the PFX at ExistingCertPath to the browser: the file is read on the server,
    /// base64-encoded and passed to the JS function downloadBase64File with a PKCS#12 content type.
    /// </summary>
    private async Task DownloadPfxAsync()
    {
        // Both the empty path and a path whose file no longer exists end here with a toast, before
        // any read is attempted.
        if (string.IsNullOrEmpty(formModel.ExistingCertPath) || !File.Exists(formModel.ExistingCertPath))
        {
            Toast.Error("Certificate file not found.");
            return;
        }

        try
        {
            var bytes = await File.ReadAllBytesAsync(formModel.ExistingCertPath);
            // The download file name comes from the same display-name helper used to label the
            // current certificate in the form.
            var fileName = CertificateStorageService.GetDisplayName(formModel.ExistingCertPath);
            var base64 = Convert.ToBase64String(bytes);
            await JS.InvokeVoidAsync("downloadBase64File", base64, fileName, "application/x-pkcs12");
        }
        catch (Exception ex)
        {
            Toast.Error("Could not download the certificate.");
            try
            {
                await ErrorRecorder.RecordAsync("Instances.DownloadPfx", ex, formModel.ExistingCertPath);
            }
            catch
            {
                // swallow recorder failure
            }
        }
    }

    /// <summary>
    /// Copies the certificate password through the JS function copyTextToClipboard; it is only
    /// offered for a generated certificate, whose password is shown in the form.
    /// </summary>
    private async Task CopyCertPasswordAsync()
    {
        // An empty password has nothing to copy and is reported instead of writing an empty
        // string.
        if (string.IsNullOrEmpty(formModel.CertPassword))
        {
            Toast.Error("No password available to copy.");
            return;
        }

        try
        {
            await JS.InvokeVoidAsync("copyTextToClipboard", formModel.CertPassword);
            Toast.Success("Certificate password copied.");
        }
        catch (Exception ex)
        {
            Toast.Error("Could not copy the password.");
            try
            {
                // The context sent to the recorder is the instance id in Edit mode, or "new" in
                // Add mode.
                await ErrorRecorder.RecordAsync("Instances.CopyCertPassword", ex, editingId?.ToString() ?? "new");
            }
            catch
            {
                // swallow recorder failure
            }
        }
    }

    /// <summary>
    /// Downloads the public part of a just-generated certificate; it returns silently when no bytes
    /// are held, for example after switching back to Existing.
    /// </summary>
    private async Task DownloadCerAsync()
    {
        if (formModel.GeneratedCerBytes is not { Length: > 0 })
            return;

        var pfxName = CertificateStorageService.GetDisplayName(formModel.ExistingCertPath);
        // The name follows the PFX display name with the extension swapped, for example "hq.pfx"
        // becomes "hq.cer"; with no display name it falls back to "ReportEx.cer".
        var fileName = string.IsNullOrEmpty(pfxName) ? "ReportEx.cer" : Path.ChangeExtension(pfxName, ".cer");
        var base64 = Convert.ToBase64String(formModel.GeneratedCerBytes);
        await JS.InvokeVoidAsync("downloadBase64File", base64, fileName, "application/x-x509-ca-cert");
    }

    /// <summary>
    /// Shared certificate check for Test Connection and Save; returns the message to show, or null
    /// when the certificate state is usable.
    /// </summary>
    private string? ValidateExchangeOnlineCertificate()
    {
        if (formModel.CertSource == "Generated")
        {
            // Generated mode needs both the flag and a PFX path; either one missing means
            // GenerateCertificateAsync has not succeeded for this form.
            if (!formModel.CertGenerated || string.IsNullOrEmpty(formModel.ExistingCertPath))
                return "Generate a certificate before saving or testing the connection.";
            // Whitespace counts as a missing password here, because the generated PFX is protected
            // by the password produced alongside it.
            if (string.IsNullOrWhiteSpace(formModel.CertPassword))
                return "Certificate password is missing. Generate the certificate again.";
        }
        else if (!editingId.HasValue && formModel.CertFile == null)
        {
            // In Existing mode only Add requires an upload; Edit with no new file passes and keeps
            // the stored certificate.
            return "A certificate file is required when adding a new Exchange Online instance.";
        }

        return null;
    }

    /// <summary>
    /// Triggered by the footer "Save" button (outside the EditForm). Awaits the save so the
    /// page renders its outcome.
    /// </summary>
    private Task TriggerFormSubmit() => SaveAsync();

    /// <summary>
    /// Explicit connectivity check driven by the "Test Connection" button. Saving
    /// requires that the current form data passed this test.
    /// </summary>
    private async Task TestConnectionFromFormAsync()
    {
        // Validates the form for its type, runs the connectivity probe on the unsaved values, and
        // sets testSuccess from the result; this is the only place that can set testSuccess to
        // true.
        ClearBanner();

        // A type other than the two known values skips validation and goes straight to the probe.
        if (formModel.Type == "OnPrem")
        {
            var validationError = ValidateOnPremFormForTest();
            if (validationError is not null)
            {
                ShowBanner(validationError, false);
                return;
            }
        }
        else if (formModel.Type == "ExchangeOnline")
        {
            // Exchange Online needs tenant and client id before the certificate check, and both
            // are checked the same way in SaveAsync.
            if (string.IsNullOrWhiteSpace(formModel.TenantName) || string.IsNullOrWhiteSpace(formModel.ClientId))
            {
                ShowBanner("Tenant Name and Client ID are required.", false);
                return;
            }
            var certError = ValidateExchangeOnlineCertificate();
            if (certError is not null)
            {
                ShowBanner(certError, false);
                return;
            }
        }

        // Set only after validation passes, so a validation failure never shows the testing
        // spinner.
        isTesting = true;
        // Remembered outside the try so the finally block can delete the temporary copy whether
        // the test succeeds, fails or throws.
        string? tempCertPath = null;
        try
        {
            // An uploaded certificate is written to a temp file for the test.
            var certPath = formModel.ExistingCertPath;
            // An uploaded file is tested from a temporary copy, so nothing is stored under the
            // instance id until Save; without an upload the existing or generated path is used.
            if (formModel.Type == "ExchangeOnline" && formModel.CertFile is not null)
            {
                var tempPath = await CertStore.SaveToTempAsync(formModel.CertFile);
                tempCertPath = tempPath;
                certPath = tempPath;
            }

            // Built the same way as in SaveAsync, so the data tested matches what would be saved:
            // only the block for the selected type is filled and the other is null.
            var request = new SaveInstanceRequest(
                formModel.Name,
                formModel.Type,
                formModel.Type == "OnPrem"
                    ? new OnPremFormData(formModel.RemotePowerShellHost, formModel.DomainController, formModel.Username, formModel.Password, formModel.UseSecureConnection, formModel.RootOu)
                    : null,
                formModel.Type == "ExchangeOnline"
                    ? new ExchangeOnlineFormData(formModel.TenantName, formModel.ClientId, certPath ?? string.Empty, formModel.CertPassword)
                    : null
            );

            // editingId is passed along, null in Add mode, together with the friendly name and the
            // unsaved form data.
            var result = await InstancesService.TestFromFormAsync(formModel.Name, request, editingId);

            // Any change to a field after this point calls InvalidateConnectionTest and clears
            // this flag again.
            testSuccess = result.Success;
            // the probe may have auto-detected the domain controller from the
            // query result; fold it into the form so a later save stores it.
            if (testSuccess && !string.IsNullOrWhiteSpace(result.DiscoveredDomainController))
                formModel.DomainController = result.DiscoveredDomainController;
            // A passing result shows its message unchanged, while a failing one is reworded
            // through ConnectivityTestDisplayMessage.
            ShowBanner(ConnectivityTestDisplayMessage(result, formModel.Name), result.Success);
            // Both passed and failed form tests are audited under the form's friendly name, with
            // the raw result message.
            await AuditSvc.AppendAsync(AuditAction.InstanceTested,
                testSuccess ? AuditStatus.Success : AuditStatus.Failed, formModel.Name, result.Message, instanceName: formModel.Name);
        }
        finally
        {
            // There is no catch here, so an exception from the test still resets the spinner and
            // removes the temporary certificate before it propagates.
            isTesting = false;
            // Clean up temp cert if any
            if (tempCertPath != null)
            {
                // Cleanup is best effort; a file that cannot be deleted does not turn a finished
                // test into an error.
                try { File.Delete(tempCertPath); } catch { /* ignore cleanup failures */ }
            }
        }
    }

    /// <summary>
    /// Persists the form after checks in this order: tested, name, then type-specific fields; it is
    /// reached from the footer button through TriggerFormSubmit and from the EditForm's valid
    /// submit.
    /// </summary>
    private async Task SaveAsync()
    {
        // Require a successful test of the current form data before persisting.
        if (!testSuccess)
        {
            ShowBanner("Test the connection successfully before saving.", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(formModel.Name))
        {
            ShowBanner("Friendly Name is required.", false);
            return;
        }

        if (formModel.Type == "OnPrem")
        {
            // Same required fields as ValidateOnPremFormForTest, but the host format is not
            // re-checked here because a passing test already covered it.
            if (string.IsNullOrWhiteSpace(formModel.RemotePowerShellHost) || string.IsNullOrWhiteSpace(formModel.Username))
            {
                ShowBanner("Exchange Server address and Username are required.", false);
                return;
            }
            // The domain controller is optional for testing but required for saving; a successful
            // test usually fills it in by detection.
            if (string.IsNullOrWhiteSpace(formModel.DomainController))
            {
                ShowBanner("Domain Controller is required. Run Test Connection to auto-detect it, or enter a domain controller FQDN.", false);
                return;
            }
            // In Edit mode a blank password is accepted, matching the field label "leave blank to
            // keep current".
            if (!editingId.HasValue && string.IsNullOrWhiteSpace(formModel.Password))
            {
                ShowBanner("Password is required when adding a new instance.", false);
                return;
            }

            var trimmedUser = formModel.Username.Trim();
            if (!trimmedUser.Contains('\\') && !trimmedUser.Contains('@'))
            {
                ShowBanner("Username must include the domain for WinRM: NETBIOS\\User or user@domain.com.", false);
                return;
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(formModel.TenantName) || string.IsNullOrWhiteSpace(formModel.ClientId))
            {
                ShowBanner("Tenant Name and Client ID are required.", false);
                return;
            }
            var certError = ValidateExchangeOnlineCertificate();
            if (certError is not null)
            {
                ShowBanner(certError, false);
                return;
            }
        }

        isSaving = true;
        try
        {
            // In Add mode this is the PendingInstanceId created when the modal opened, so an
            // uploaded or generated certificate and the new row share one id.
            var instanceId = ResolveInstanceId();
            var certPath = formModel.ExistingCertPath;

            // Only now is an upload stored permanently, under the instance id; without an upload
            // the stored or generated PFX path is kept.
            if (formModel.Type == "ExchangeOnline" && formModel.CertFile is not null)
            {
                certPath = await CertStore.SaveAsync(instanceId, formModel.CertFile);
            }

            // Mirrors the request built for the test, with the permanent certificate path in place
            // of the temporary one.
            var request = new SaveInstanceRequest(
                formModel.Name,
                formModel.Type,
                formModel.Type == "OnPrem"
                    ? new OnPremFormData(formModel.RemotePowerShellHost, formModel.DomainController, formModel.Username, formModel.Password, formModel.UseSecureConnection, formModel.RootOu)
                    : null,
                formModel.Type == "ExchangeOnline"
                    ? new ExchangeOnlineFormData(formModel.TenantName, formModel.ClientId, certPath ?? string.Empty, formModel.CertPassword)
                    : null
            );

            ExchangeInstanceDto saved;
            // Edit mode updates the existing row by id; Add mode creates a row under the
            // pre-assigned id. Each path has its own toast and audit action.
            if (editingId.HasValue)
            {
                saved = await InstancesService.UpdateAsync(editingId.Value, request);
                Toast.Success("Instance updated successfully.");
                await AuditSvc.AppendAsync(AuditAction.InstanceUpdated, AuditStatus.Success, saved.Name,
                    "Exchange instance updated.", instanceName: saved.Name);
            }
            else
            {
                saved = await InstancesService.CreateAsync(request, instanceId);
                Toast.Success("Instance added successfully.");
                await AuditSvc.AppendAsync(AuditAction.InstanceAdded, AuditStatus.Success, saved.Name,
                    "Exchange instance created.", instanceName: saved.Name);
            }

            // In Edit mode this also highlights the edited row, because highlightedId receives
            // saved.Id in both branches.
            highlightedId = saved.Id;
            // The modal is closed before the reload so the refreshed list is what the user sees
            // next.
            showFormModal = false;
            ClearBanner();
            // The reload returns to page 1, so the highlighted row is only visible when it lands
            // on the first page of the current filter and sort.
            await LoadAsync();
            ReportMenuHub.NotifyReportsChanged();
            // Not awaited: SaveAsync finishes while the three-second timer runs in the background
            // and later clears the highlight.
            ClearHighlightAfterDelay();
        }
        catch (Exception ex)
        {
            // Failures from certificate storage, the service or the audit log all end here with
            // one generic banner and the form kept open.
            ShowBanner("Could not save this Exchange instance.", false);
            try
            {
                await ErrorRecorder.RecordAsync("Instances.SaveInstance", ex, editingId?.ToString() ?? "new");
            }
            catch
            {
                // swallow recorder failure
            }
        }
        finally
        {
            // Runs on both paths so the Save button becomes usable again after success or failure.
            isSaving = false;
        }
    }

    /// <summary>
    /// Tests a stored instance from its row; the id sits in testingIds during the call, which
    /// disables that row's Test button and shows a spinner.
    /// </summary>
    private async Task TestInstanceAsync(ExchangeInstanceDto inst)
    {
        testingIds.Add(inst.Id);
        var result = await InstancesService.TestConnectivityAsync(inst.Id);
        testingIds.Remove(inst.Id);

        // Every result, success or failure, is audited with the raw message before the toast is
        // shown.
        await AuditSvc.AppendAsync(AuditAction.InstanceTested, result.Success ? AuditStatus.Success : AuditStatus.Failed,
            inst.Name, result.Message, instanceName: inst.Name);

        // A successful test shows the service message as is; a failed one is reworded for display.
        if (result.Success)
            Toast.Success(result.Message);
        else
            Toast.Error(ConnectivityTestDisplayMessage(result, inst.Name));
    }

    /// <summary>
    /// Rebuilds the live session for one instance; HashSet.Add returns false when a reconnect for
    /// this id is already running, so repeated clicks are ignored.
    /// </summary>
    private async Task ReconnectAsync(ExchangeInstanceDto inst)
    {
        if (!reconnectingIds.Add(inst.Id))
            return;

        try
        {
            // Rendering here shows the row's busy spinner before the possibly long ConnectAsync
            // call.
            await InvokeAsync(StateHasChanged);

            // Success is judged by reading the state afterwards: only
            // InstanceConnectionState.Ready counts, and a missing state is treated as a failure.
            await ConnectionManager.ConnectAsync(inst.Id);
            var state = ConnectionManager.Get(inst.Id);
            if (state?.State == InstanceConnectionState.Ready)
            {
                await AuditSvc.AppendAsync(AuditAction.InstanceUpdated, AuditStatus.Success,
                    inst.Name, "Live session destroyed and reconnected.", instanceName: inst.Name);
                Toast.Success($"{inst.Name} reconnected.");
            }
            else
            {
                // A blank or missing LastError falls back to the generic "Reconnect failed.".
                var message = string.IsNullOrWhiteSpace(state?.LastError) ? "Reconnect failed." : state!.LastError!;
                await AuditSvc.AppendAsync(AuditAction.InstanceUpdated, AuditStatus.Failed,
                    inst.Name, message, instanceName: inst.Name);
                Toast.Error(UserFacingMessageFormatter.ForConnectivityTestDisplay(message, inst.Name));
            }
        }
        catch (Exception ex)
        {
            // An exception is audited with its raw message, recorded, and then shown reworded, in
            // that order.
            await AuditSvc.AppendAsync(AuditAction.InstanceUpdated, AuditStatus.Failed,
                inst.Name, ex.Message, instanceName: inst.Name);
            try
            {
                await ErrorRecorder.RecordAsync("Instances.Reconnect", ex, inst.Id.ToString());
            }
            catch
            {
                // swallow recorder failure
            }
            Toast.Error(UserFacingMessageFormatter.ForConnectivityTestDisplay(ex.Message, inst.Name));
        }
        finally
        {
            // Runs on every path, so the row's Test button is re-enabled even after an exception.
            reconnectingIds.Remove(inst.Id);
        }
    }

    /// <summary>
    /// Quick checks before the explicit Test Connection action, with the same user-facing validation.
    /// </summary>
    private string? ValidateOnPremFormForTest()
    {
        // Checks on-prem fields before a form test, in a fixed order, and returns the first
        // failing message or null; unlike SaveAsync, a blank domain controller is allowed because
        // the test can detect it.
        if (string.IsNullOrWhiteSpace(formModel.RemotePowerShellHost) || string.IsNullOrWhiteSpace(formModel.Username))
            return "Exchange Server address and Username are required.";

        // The host must pass the probe's identifier check; its own error text is returned and
        // shown in the banner as is.
        if (!OnPremExchangeConnectivityProbe.TryValidateHostIdentifier(formModel.RemotePowerShellHost, out _, out var rpsError))
            return rpsError;

        // A domain controller is only checked when one was entered, so leaving it blank defers it
        // to detection.
        if (!string.IsNullOrWhiteSpace(formModel.DomainController)
            && !OnPremExchangeConnectivityProbe.TryValidateHostIdentifier(formModel.DomainController, out _, out var dcError))
            return dcError;

        // In Edit mode a blank password is accepted.
        if (!editingId.HasValue && string.IsNullOrWhiteSpace(formModel.Password))
            return "Password is required when adding a new instance.";

        // Same username rule as SaveAsync: a value needs either a backslash or an @ after
        // trimming.
        var trimmedUser = formModel.Username.Trim();
        if (!trimmedUser.Contains('\\') && !trimmedUser.Contains('@'))
            return "Username must include the domain for WinRM: NETBIOS\\User or user@domain.com.";

        return null;
    }

    /// <summary>
    /// Successful results keep their message; failures go through the shared formatter together
    /// with the instance name.
    /// </summary>
    private static string ConnectivityTestDisplayMessage(ConnectivityTestResult result, string instanceName)
    {
        if (result.Success)
            return result.Message;

        return UserFacingMessageFormatter.ForConnectivityTestDisplay(result.Message, instanceName);
    }

    /// <summary>
    /// Only opens the confirmation dialog; nothing is deleted until ConfirmDeleteAsync.
    /// </summary>
    private void OpenDeleteConfirm(ExchangeInstanceDto inst)
    {
        deleteConfirmId = inst.Id;
        deleteConfirmName = inst.Name;
        showDeleteConfirm = true;
    }

    /// <summary>
    /// The dialog closes before the delete call, so it does not stay open while the service runs.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        showDeleteConfirm = false;
        // A false return means no such instance, for example if it was already removed, and is
        // shown as "Instance not found.".
        var deleted = await InstancesService.DeleteAsync(deleteConfirmId);
        if (deleted)
        {
            await AuditSvc.AppendAsync(AuditAction.InstanceDeleted, AuditStatus.Success,
                deleteConfirmName, "Exchange instance removed.", instanceName: deleteConfirmName);
            // After a delete the list reloads from the service and returns to page 1.
            await LoadAsync();
            ReportMenuHub.NotifyReportsChanged();
            Toast.Success("Instance deleted.");
        }
        else
        {
            Toast.Error("Instance not found.");
        }
    }

    /// <summary>
    /// Runs unawaited from SaveAsync; InvokeAsync is used because the code after Task.Delay may
    /// continue outside the renderer's synchronization context.
    /// </summary>
    private async Task ClearHighlightAfterDelay()
    {
        // Three seconds, the time the saved row stays highlighted.
        await Task.Delay(3000);
        highlightedId = null;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unknown type strings are shown unchanged instead of a blank label.
    /// </summary>
    private static string InstanceTypeDisplayName(string type) => type switch
    {
        "OnPrem" => "Exchange Server (On-Premises)",
        "ExchangeOnline" => "Exchange Online (Microsoft 365)",
        _ => type
    };

    /// <summary>
    /// Strips scheme/path from a stored connection value so the user sees the host alone.
    /// The secure-connection value is read separately, so nothing is lost by stripping it here.
    /// </summary>
    private static string HostOnly(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed["https://".Length..];
        else if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed["http://".Length..];
        // Everything from the first slash on, such as a path, is discarded.
        var slash = trimmed.IndexOf('/');
        if (slash >= 0)
            trimmed = trimmed[..slash];
        // Trimmed again because the text before a slash may carry spaces; then trailing dots are
        // removed.
        return trimmed.Trim().TrimEnd('.');
    }

    // ------------------------------------------------------------------- rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers in each builder method are fixed literals; every helper runs inside
        // OpenRegion, so each helper can number from 0 without clashing with its caller.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(0, AppBranding.PageTitle("Exchange Instances"))));
        builder.CloseComponent();

        builder.OpenRegion(2);
        BuildFilters(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        BuildInstanceList(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        BuildFormModal(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        BuildDetailModal(builder);
        builder.CloseRegion();

        builder.OpenRegion(6);
        BuildDeleteConfirmModal(builder);
        builder.CloseRegion();

        // The setup guide modal always stays in the tree; its visibility comes from
        // showSetupGuide, and IsOpenChanged writes the value back when the modal closes itself.
        builder.OpenComponent<ExchangeOnlineSetupGuideModal>(7);
        builder.AddComponentParameter(8, "IsOpen", showSetupGuide);
        builder.AddComponentParameter(9, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => showSetupGuide = value));
        builder.CloseComponent();
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        // Filter panel wiring: typing only updates filterName and filterType; the list is
        // refiltered by Search (LoadAsync), Reset (ResetFilters) or loading a preset
        // (ApplyPreset).
        builder.OpenComponent<AppListFilters>(0);
        builder.AddComponentParameter(1, "PageKey", "instances");
        builder.AddComponentParameter(2, "OnSearch", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(3, "OnReset", EventCallback.Factory.Create(this, ResetFilters));
        // The panel pulls current values through this delegate when saving a preset, and pushes a
        // loaded preset back through OnPresetLoaded.
        builder.AddComponentParameter(4, "GetCurrentValues", new Func<Dictionary<string, string>>(GetFilterValues));
        builder.AddComponentParameter(5, "OnPresetLoaded", new Action<Dictionary<string, string>>(ApplyPreset));
        builder.AddAttribute(6, "FilterContent", (RenderFragment)BuildFilterFields);
        builder.CloseComponent();
    }

    private void BuildFilterFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-lg-4 col-md-6 mb-3");
        builder.AddMarkupContent(2, "<label class=\"font-weight-bold font-size-sm text-dark\">Name</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "text");
        builder.AddAttribute(5, "class", "form-control form-control-solid form-control-sm");
        builder.AddAttribute(6, "placeholder", "Filter by name...");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(filterName));
        // The binder updates filterName on each keystroke but does not refilter; the list changes
        // only on Search.
        builder.AddAttribute(8, "oninput", EventCallback.Factory.CreateBinder(this, value => filterName = value, filterName));
        // Marks "value" as the attribute the browser changes, so the renderer keeps its copy in
        // sync with what was typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "col-lg-3 col-md-6 mb-3");
        builder.AddMarkupContent(11, "<label class=\"font-weight-bold font-size-sm text-dark\">Type</label>");
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "form-control form-control-solid form-control-sm");
        builder.AddAttribute(14, "value", BindConverter.FormatValue(filterType));
        // Changing the type select only updates filterType; it too takes effect on Search.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, value => filterType = value, filterType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(16, "option");
        // An option with an empty value sets filterType to empty, which ApplyFiltersAndSort treats
        // as all types.
        builder.AddAttribute(17, "value");
        builder.AddContent(18, "All Types");
        builder.CloseElement();
        builder.OpenElement(19, "option");
        builder.AddAttribute(20, "value", "OnPrem");
        builder.AddContent(21, "Exchange Server");
        builder.CloseElement();
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value", "ExchangeOnline");
        builder.AddContent(24, "Exchange Online");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Card with the header, Add button, table and pagination; with no rows after filtering it
    /// shows an empty-state message instead of the table.
    /// </summary>
    private void BuildInstanceList(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card card-custom gutter-b");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-title");
        builder.OpenElement(6, "h3");
        builder.AddAttribute(7, "class", "card-label");
        builder.AddContent(8, "Exchange Instances");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "d-block text-muted pt-2 font-size-sm");
        // This is the filtered count, not the total number of stored instances.
        builder.AddContent(11, filteredInstances.Count);
        builder.AddContent(12, " instance(s)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-toolbar");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn btn-primary btn-sm font-weight-bold");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddModal));
        builder.AddMarkupContent(18, "<i class=\"flaticon2-plus icon-sm mr-1\"></i> Add Instance");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "card-body p-0");
        // Also shown when instances exist but none match the current filters.
        if (filteredInstances.Count == 0)
        {
            builder.AddMarkupContent(21,
                "<div class=\"text-center py-12\"><i class=\"flaticon2-open-box text-muted\" style=\"font-size:3rem;\"></i>" +
                "<div class=\"text-muted font-size-h6 font-weight-bold mt-4\">No instances found</div>" +
                "<div class=\"text-muted mt-2 font-size-sm\">Add your first Exchange instance using the button above.</div></div>");
        }
        else
        {
            builder.OpenComponent<ActionMenuGroup>(22);
            builder.AddAttribute(23, "ChildContent", (RenderFragment)BuildInstanceTable);
            builder.CloseComponent();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "px-7 pb-3");
            builder.OpenComponent<AppPagination>(26);
            builder.AddComponentParameter(27, "CurrentPage", currentPage);
            builder.AddComponentParameter(28, "TotalCount", filteredInstances.Count);
            builder.AddComponentParameter(29, "PageSize", pageSize);
            // Setting currentPage is enough, because PagedInstances recomputes the slice on the
            // next render.
            builder.AddComponentParameter(30, "OnPageChanged", EventCallback.Factory.Create<int>(this, page => currentPage = page));
            // A new page size resets to page 1 so the view cannot point past the last page.
            builder.AddComponentParameter(31, "OnPageSizeChanged", EventCallback.Factory.Create<int>(this, size =>
            {
                pageSize = size;
                currentPage = 1;
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The header has two clickable sort columns, and each body row is rendered from
    /// PagedInstances, so only the current page's rows are built.
    /// </summary>
    private void BuildInstanceTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-responsive erp-table-dropdown-host");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "table table-head-custom table-vertical-center table-head-bg table-borderless mb-0");

        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        builder.OpenRegion(6);
        BuildSortableHeader(builder, "Name", "Name", "pl-7");
        builder.CloseRegion();
        builder.AddMarkupContent(7, "<th>Type</th>");
        builder.AddMarkupContent(8, "<th>Default</th>");
        builder.AddMarkupContent(9, "<th>Server / Tenant</th>");
        builder.AddMarkupContent(10, "<th>Username / Client ID</th>");
        builder.OpenRegion(11);
        BuildSortableHeader(builder, "UpdatedUtc", "Last Updated", null);
        builder.CloseRegion();
        builder.AddMarkupContent(12, "<th class=\"text-right pr-7\">Actions</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "tbody");
        // Each row gets its own region, so the fixed sequence numbers inside BuildInstanceRow
        // repeat safely per row.
        foreach (var inst in PagedInstances)
        {
            builder.OpenRegion(14);
            BuildInstanceRow(builder, inst);
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A class attribute is emitted only when cssClass is non-null; the click calls SetSort with
    /// this column's field name.
    /// </summary>
    private void BuildSortableHeader(RenderTreeBuilder builder, string field, string label, string? cssClass)
    {
        builder.OpenElement(0, "th");
        if (cssClass is not null)
            builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "cursor-pointer " + SortClass(field));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSort(field)));
        builder.AddContent(5, label + " ");
        builder.OpenElement(6, "i");
        builder.AddAttribute(7, "class", SortIcon(field) + " ml-1 font-size-sm");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one table row; the row is highlighted when its Id matches highlightedId, and a
    /// Disabled label is added under the name when IsEnabled is false.
    /// </summary>
    private void BuildInstanceRow(RenderTreeBuilder builder, ExchangeInstanceDto inst)
    {
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", highlightedId == inst.Id ? "erp-row-highlight" : "");

        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "class", "pl-7 py-5");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "text-dark-75 font-weight-bolder d-block font-size-lg");
        builder.AddContent(6, inst.Name);
        builder.CloseElement();
        if (!inst.IsEnabled)
            builder.AddMarkupContent(7, "<span class=\"label label-light-danger label-inline font-weight-bold mt-1\">Disabled</span>");
        builder.CloseElement();

        builder.OpenElement(8, "td");
        // Any type other than "OnPrem" gets the Exchange Online label.
        if (inst.Type == "OnPrem")
            builder.AddMarkupContent(9, "<span class=\"label label-light-warning label-inline font-weight-bold\">Exchange Server</span>");
        else
            builder.AddMarkupContent(10, "<span class=\"label label-light-primary label-inline font-weight-bold\">Exchange Online</span>");
        builder.CloseElement();

        builder.OpenElement(11, "td");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "switch switch-sm switch-icon");
        builder.OpenElement(14, "label");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "checkbox");
        // The switch reflects the stored IsDefault flag; OnDefaultToggledAsync ignores unchecks,
        // and after a successful set the reload redraws all switches.
        builder.AddAttribute(17, "checked", inst.IsDefault);
        // The switch is disabled when this row is default and is the only instance of its type,
        // since no other instance of that type could take the default.
        builder.AddAttribute(18, "disabled", inst.IsDefault && CountInstancesOfType(inst.Type) == 1);
        builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnDefaultToggledAsync(inst, e)));
        // Marks "checked" as changed by the browser, so the renderer sets the switch back to the
        // stored value when a toggle is ignored.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(20, "<span></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "td");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "text-muted font-size-sm text-truncate d-block");
        builder.AddAttribute(24, "style", "max-width:200px");
        // The full value is repeated in the title because the cell text is cut off at 200 pixels.
        builder.AddAttribute(25, "title", inst.DisplayEndpoint);
        builder.AddContent(26, inst.DisplayEndpoint);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "td");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "text-dark-75 font-weight-bold font-size-sm text-truncate d-block");
        builder.AddAttribute(30, "style", "max-width:200px");
        builder.AddAttribute(31, "title", inst.DisplayIdentity);
        builder.AddContent(32, inst.DisplayIdentity);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "td");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "text-muted font-size-sm");
        builder.AddContent(36, UserPrefs.FormatDateTime(inst.UpdatedUtc));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "td");
        builder.AddAttribute(38, "class", "text-right pr-7 erp-action-cell");
        builder.OpenComponent<AppActionMenu>(39);
        // Test is the row's visible button; the remaining actions sit in the dropdown built by
        // BuildRowMenuItems.
        builder.AddAttribute(40, "PrimaryAction", (RenderFragment)(menu => BuildTestButton(menu, inst)));
        builder.AddAttribute(41, "MenuItems", (RenderFragment)(menu => BuildRowMenuItems(menu, inst)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildTestButton(RenderTreeBuilder builder, ExchangeInstanceDto inst)
    {
        // Test is also blocked during a reconnect, so a row never runs both operations at once
        // from this page.
        var busy = testingIds.Contains(inst.Id) || reconnectingIds.Contains(inst.Id);

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-sm btn-light-primary font-weight-bold mr-1");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestInstanceAsync(inst)));
        builder.AddAttribute(3, "disabled", busy);
        if (busy)
            builder.AddMarkupContent(4, "<span class=\"spinner-border spinner-border-sm mr-1\" role=\"status\"></span>");
        builder.AddContent(5, "Test");
        builder.CloseElement();
    }

    /// <summary>
    /// Each callback captures this row's instance object, so a click acts on the row as rendered.
    /// </summary>
    private void BuildRowMenuItems(RenderTreeBuilder builder, ExchangeInstanceDto inst)
    {
        AddMenuItem(builder, 0, "View Details", "flaticon2-document", null,
            EventCallback.Factory.Create(this, () => OpenDetailModal(inst)));
        AddMenuItem(builder, 1, "Edit", "flaticon2-pen", null,
            EventCallback.Factory.Create(this, () => OpenEditModal(inst)));
        AddMenuItem(builder, 2, "Reconnect", "flaticon2-refresh", null,
            EventCallback.Factory.Create(this, () => ReconnectAsync(inst)));
        // The divider separates Delete from the non-destructive actions.
        builder.AddMarkupContent(3, "<div class=\"dropdown-divider\"></div>");
        AddMenuItem(builder, 4, "Delete", "flaticon2-delete", "text-danger",
            EventCallback.Factory.Create(this, () => OpenDeleteConfirm(inst)));
    }

    /// <summary>
    /// Every item sits in a region keyed by the caller's sequence, so the fixed numbers inside can
    /// repeat across items; CssClass is only passed when given.
    /// </summary>
    private static void AddMenuItem(RenderTreeBuilder builder, int sequence, string label, string icon,
        string? cssClass, EventCallback onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<AppActionMenuItem>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Icon", icon);
        if (cssClass is not null)
            builder.AddComponentParameter(3, "CssClass", cssClass);
        builder.AddComponentParameter(4, "OnClick", onClick);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Add/Edit modal shell; IsOpenChanged only sets showFormModal, so closing through the modal
    /// itself leaves the banner and test state as they were, unlike the Cancel button.
    /// </summary>
    private void BuildFormModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(0);
        // The title and the footer Save label both switch on editingId.
        builder.AddComponentParameter(1, "Title", editingId.HasValue ? "Edit Exchange Instance" : "Add Exchange Instance");
        builder.AddComponentParameter(2, "Size", "lg");
        builder.AddComponentParameter(3, "IsOpen", showFormModal);
        builder.AddComponentParameter(4, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => showFormModal = value));
        builder.AddAttribute(5, "BodyContent", (RenderFragment)BuildFormBody);
        builder.AddAttribute(6, "FooterContent", (RenderFragment)BuildFormFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// The banner sits above the EditForm so both success and failure messages appear at the top of
    /// the modal body, where OnAfterRenderAsync scrolls.
    /// </summary>
    private void BuildFormBody(RenderTreeBuilder builder)
    {
        if (bannerMessage != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "alert " + (bannerIsSuccess ? "alert-custom alert-light-success" : "alert-custom alert-light-danger") + " mb-4 p-4");
            builder.AddAttribute(2, "role", "alert");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert-icon");
            builder.OpenElement(5, "i");
            builder.AddAttribute(6, "class", (bannerIsSuccess ? "flaticon2-check-mark text-success" : "flaticon-warning text-danger") + " icon-nm");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "alert-text font-weight-bold");
            builder.AddContent(9, bannerMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(10);
        builder.AddComponentParameter(11, "Model", formModel);
        // A valid submit of the form goes to the same SaveAsync as the footer button, so both
        // paths pass through the testSuccess gate.
        builder.AddComponentParameter(12, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        // The EditContext argument is not used; the fields read formModel directly.
        builder.AddAttribute(13, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormFields));
        builder.CloseComponent();
    }

    private void BuildFormFields(RenderTreeBuilder builder)
    {
        // Adds data-annotations validation to the EditForm; the checks that actually gate saving
        // are the ones in SaveAsync.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "row");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col-lg-7 form-group");
        builder.AddMarkupContent(5, "<label class=\"font-weight-bold font-size-sm\">Friendly Name <span class=\"text-danger\">*</span></label>");
        AddTextInput(builder, 6, null, "e.g. HQ Exchange", formModel.Name,
            value => formModel.Name = value, () => formModel.Name);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "col-lg-5 form-group");
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "font-weight-bold font-size-sm");
        builder.AddContent(11, "Type ");
        // The required marker only appears in Add mode, because Edit shows the type as read-only
        // text.
        if (!editingId.HasValue)
            builder.AddMarkupContent(12, "<span class=\"text-danger\">*</span>");
        builder.CloseElement();
        // In Edit mode the type cannot change; a read-only input shows its display name instead of
        // a select.
        if (editingId.HasValue)
        {
            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "type", "text");
            builder.AddAttribute(15, "class", "form-control form-control-solid");
            builder.AddAttribute(16, "readonly", true);
            builder.AddAttribute(17, "value", InstanceTypeDisplayName(formModel.Type));
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<InputSelect<string>>(18);
            builder.AddComponentParameter(19, "class", "form-control form-control-solid");
            builder.AddComponentParameter(20, "Value", formModel.Type);
            // Changing type swaps the field block below and clears any earlier pass, since the
            // connection details are now different.
            builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                formModel.Type = value;
                InvalidateConnectionTest();
            }));
            builder.AddComponentParameter(22, "ValueExpression", (Expression<Func<string>>)(() => formModel.Type));
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(options =>
            {
                options.AddMarkupContent(0, "<option value=\"OnPrem\">Exchange Server (On-Premises)</option>");
                options.AddMarkupContent(1, "<option value=\"ExchangeOnline\">Exchange Online (Microsoft 365)</option>");
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();

        // Any type other than "OnPrem" renders the Exchange Online block.
        if (formModel.Type == "OnPrem")
        {
            builder.OpenRegion(24);
            BuildOnPremFields(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(25);
            BuildExchangeOnlineFields(builder);
            builder.CloseRegion();
        }

        // A hidden submit button gives the EditForm something to submit with, so a form submission
        // such as pressing Enter in a field raises OnValidSubmit.
        builder.AddMarkupContent(26, "<button type=\"submit\" id=\"form-submit-btn\" style=\"display:none\"></button>");
    }

    /// <summary>
    /// On-prem field block; every text input goes through AddTextInput and the checkbox has its own
    /// handler, so each edit clears a previous pass.
    /// </summary>
    private void BuildOnPremFields(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"separator separator-dashed my-4\"></div>");
        builder.AddMarkupContent(1, "<div class=\"text-muted font-weight-bold font-size-sm mb-4\"><i class=\"flaticon2-server text-muted mr-1\"></i> Exchange Server Connectivity</div>");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col-lg-12 form-group");
        builder.AddMarkupContent(6, "<label class=\"font-weight-bold font-size-sm\">Exchange Server IP Address or FQDN <span class=\"text-danger\">*</span></label>");
        // Bound to RemotePowerShellHost, which is validated by the probe's host check before a
        // test runs.
        AddTextInput(builder, 7, null, "e.g. 192.168.1.10 or mail.company.com", formModel.RemotePowerShellHost,
            value => formModel.RemotePowerShellHost = value, () => formModel.RemotePowerShellHost);
        builder.AddMarkupContent(8, "<span class=\"form-text text-muted\">Enter the IP address or the fully qualified domain name (FQDN) of your Exchange server.</span>");
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "col-lg-12 form-group");
        builder.AddMarkupContent(11, "<label class=\"font-weight-bold font-size-sm\">Domain Controller <span class=\"text-muted font-size-xs\">(optional — auto-detected on test)</span></label>");
        // May be left blank for the test; a successful test can fill it from
        // DiscoveredDomainController.
        AddTextInput(builder, 12, null, "Leave blank to detect from Exchange, or enter by yourself.", formModel.DomainController,
            value => formModel.DomainController = value, () => formModel.DomainController);
        builder.AddMarkupContent(13, "<span class=\"form-text text-muted\">Used for Active Directory queries in reports. Leave empty and click Test Connection to auto-detect from Exchange, or enter a domain controller FQDN to verify it.</span>");
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "col-lg-12 form-group");
        builder.AddMarkupContent(16, "<label class=\"font-weight-bold font-size-sm\">Root OU <span class=\"text-muted font-size-xs\">(optional)</span></label>");
        AddTextInput(builder, 17, null, "e.g. OU=Servers,DC=company,DC=com", formModel.RootOu,
            value => formModel.RootOu = value, () => formModel.RootOu);
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "col-lg-12 form-group mb-0");
        builder.OpenElement(20, "label");
        builder.AddAttribute(21, "class", "checkbox checkbox-outline checkbox-primary mb-0 align-items-start");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "type", "checkbox");
        // BindConverter turns the bool into the attribute value the checkbox expects.
        builder.AddAttribute(24, "checked", BindConverter.FormatValue(formModel.UseSecureConnection));
        // The typed binder converts the browser value to bool, stores it and clears any earlier
        // pass.
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) =>
        {
            formModel.UseSecureConnection = value;
            InvalidateConnectionTest();
        }, formModel.UseSecureConnection));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(26, "<span class=\"erp-checkbox-glyph\"></span>");
        builder.AddMarkupContent(27, "<div class=\"ml-2 font-weight-bold font-size-sm erp-checkbox-caption\">Validate TLS certificates <span class=\"text-muted font-size-xs\">(strict)</span></div>");
        builder.CloseElement();
        builder.AddMarkupContent(28, "<span class=\"form-text text-muted d-block mt-1\">Connections use a secure (HTTPS) channel. Turn this on for normal certificate validation else it will be ignored.</span>");
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-lg-6 form-group");
        builder.AddMarkupContent(31, "<label class=\"font-weight-bold font-size-sm\">Username <span class=\"text-danger\">*</span></label>");
        AddTextInput(builder, 32, null, "DOMAIN\\admin", formModel.Username,
            value => formModel.Username = value, () => formModel.Username);
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "col-lg-6 form-group mb-0");
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "font-weight-bold font-size-sm");
        builder.AddContent(37, "Password ");
        // Add mode marks the password as required; Edit mode explains that a blank password keeps
        // the stored one.
        if (!editingId.HasValue)
            builder.AddMarkupContent(38, "<span class=\"text-danger\">*</span>");
        else
            builder.AddMarkupContent(39, "<span class=\"text-muted font-size-xs\">(leave blank to keep current)</span>");
        builder.CloseElement();
        // In Edit mode the placeholder shows dots so an empty field does not look like a missing
        // password.
        AddTextInput(builder, 40, "password", editingId.HasValue ? "••••••••" : "", formModel.Password,
            value => formModel.Password = value, () => formModel.Password);
        builder.AddMarkupContent(41, "<span class=\"form-text text-muted\">Saved securely on this computer (only this app can use it on this machine).</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Exchange Online field block; its certificate area changes with CertSource (upload input or
    /// generate controls) and with whether a certificate path is already known.
    /// </summary>
    private void BuildExchangeOnlineFields(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"separator separator-dashed my-4\"></div>");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "d-flex flex-wrap align-items-center justify-content-between mb-4");
        builder.AddMarkupContent(3, "<div class=\"text-muted font-weight-bold font-size-sm mb-2 mb-md-0\"><i class=\"flaticon2-web text-muted mr-1\"></i> Exchange Online (Microsoft 365) Connectivity</div>");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "btn btn-sm btn-light-primary font-weight-bold");
        // Opens the setup guide modal rendered at page level, outside this form modal.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSetupGuide));
        builder.AddMarkupContent(8, "<i class=\"flaticon2-information icon-sm mr-1\"></i> Setup instructions");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "row");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "col-lg-6 form-group");
        builder.AddMarkupContent(13, "<label class=\"font-weight-bold font-size-sm\">Tenant Name <span class=\"text-danger\">*</span></label>");
        AddTextInput(builder, 14, null, "yourtenant.onmicrosoft.com", formModel.TenantName,
            value => formModel.TenantName = value, () => formModel.TenantName);
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "col-lg-6 form-group");
        builder.AddMarkupContent(17, "<label class=\"font-weight-bold font-size-sm\">Client ID (App Registration) <span class=\"text-danger\">*</span></label>");
        AddTextInput(builder, 18, null, "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx", formModel.ClientId,
            value => formModel.ClientId = value, () => formModel.ClientId);
        builder.AddMarkupContent(19, "<span class=\"form-text text-muted\">The Application (client) ID from your organization's Microsoft Entra ID app registration.</span>");
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-lg-12 form-group");
        builder.AddMarkupContent(22, "<label class=\"font-weight-bold font-size-sm d-block mb-3\">Certificate</label>");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "d-flex flex-wrap mb-3");
        // Both radios share one group name, and each one's handler calls SetCertSource with its
        // own value.
        AddCertSourceRadio(builder, 25, "Existing", "radio radio-outline radio-primary mr-6 mb-2", "Use existing certificate");
        AddCertSourceRadio(builder, 26, "Generated", "radio radio-outline radio-primary mb-2", "Generate new certificate");
        builder.CloseElement();

        // The current certificate row, with its .pfx download, appears whenever a path is known: a
        // stored one in Edit mode or a freshly generated one.
        if (!string.IsNullOrEmpty(formModel.ExistingCertPath))
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "d-flex align-items-center mb-2");
            builder.AddMarkupContent(29, "<span class=\"label label-light-success label-inline font-weight-bold mr-2\"><i class=\"flaticon2-check-mark mr-1\"></i> Current:</span>");
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "text-dark-50 font-weight-bold font-size-sm mr-1");
            builder.AddContent(32, CertificateStorageService.GetDisplayName(formModel.ExistingCertPath));
            builder.CloseElement();
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "class", "btn btn-icon btn-xs btn-light-primary");
            builder.AddAttribute(36, "title", "Download .pfx");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadPfxAsync));
            builder.AddMarkupContent(38, "<i class=\"flaticon2-download-1 icon-xs\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Any CertSource other than "Existing" shows the generate controls below.
        if (formModel.CertSource == "Existing")
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "custom-file");
            builder.OpenComponent<InputFile>(41);
            builder.AddComponentParameter(42, "id", "certFileInput");
            builder.AddComponentParameter(43, "class", "custom-file-input");
            // The accept list only filters the browser's file picker; the file's content is not
            // checked here.
            builder.AddComponentParameter(44, "accept", ".pfx,.pem,.p12,.cer");
            builder.AddComponentParameter(45, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnCertFileSelected));
            builder.CloseComponent();
            builder.OpenElement(46, "label");
            builder.AddAttribute(47, "class", "custom-file-label");
            builder.AddAttribute(48, "for", "certFileInput");
            // The label shows the chosen file's name once one is picked.
            builder.AddContent(49, formModel.CertFile != null ? formModel.CertFile.Name : "Choose certificate file...");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "<span class=\"form-text text-muted\">Upload the PFX tied to your app registration (the same certificate Exchange Online is configured to trust).</span>");
        }
        else
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "d-flex flex-wrap align-items-center mb-2");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "btn btn-light-primary font-weight-bold mr-3 mb-2");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateCertificateAsync));
            builder.AddAttribute(57, "disabled", isGeneratingCert);
            if (isGeneratingCert)
                builder.AddMarkupContent(58, "<span class=\"spinner-border spinner-border-sm mr-1\"></span>");
            else
                builder.AddMarkupContent(59, "<i class=\"flaticon2-shield icon-sm mr-1\"></i>");
            // After a successful generation the button offers to regenerate, which replaces path,
            // password and .cer bytes.
            builder.AddContent(60, formModel.CertGenerated ? "Regenerate Certificate" : "Generate Certificate");
            builder.CloseElement();
            // The .cer download only appears while generated bytes are held, so it disappears
            // after switching back to Existing.
            if (formModel.GeneratedCerBytes != null)
            {
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "type", "button");
                builder.AddAttribute(63, "class", "btn btn-light font-weight-bold mb-2");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadCerAsync));
                builder.AddMarkupContent(65, "<i class=\"flaticon2-download-1 icon-sm mr-1\"></i> Download public certificate (.cer)");
                builder.CloseElement();
            }
            builder.CloseElement();

            // The success note asks for the .cer upload before testing, because the test would
            // fail until the app registration knows the new certificate.
            if (formModel.CertGenerated)
                builder.AddMarkupContent(66, "<div class=\"alert alert-custom alert-light-success font-size-sm py-3 px-4 mb-2\"><div class=\"alert-text\">Certificate generated. Download the <strong>.cer</strong> file and upload it to your Entra app registration before testing the connection.</div></div>");
            else
                builder.AddMarkupContent(67, "<span class=\"form-text text-muted\">The portal will create a certificate and password for you — no PowerShell required.</span>");
        }
        builder.CloseElement();

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "col-lg-6 form-group mb-0");
        builder.OpenElement(70, "label");
        builder.AddAttribute(71, "class", "font-weight-bold font-size-sm");
        builder.AddContent(72, "Certificate Password ");
        if (formModel.CertSource == "Generated")
            builder.AddMarkupContent(73, "<span class=\"text-muted font-size-xs\">(auto-generated)</span>");
        else if (editingId.HasValue)
            builder.AddMarkupContent(74, "<span class=\"text-muted font-size-xs\">(leave blank to keep current)</span>");
        builder.CloseElement();

        // A generated password is shown read-only in clear text with a copy button, since it is
        // needed to use the downloaded PFX elsewhere.
        if (formModel.CertSource == "Generated" && formModel.CertGenerated)
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "input-group");
            builder.OpenElement(77, "input");
            builder.AddAttribute(78, "type", "text");
            builder.AddAttribute(79, "class", "form-control form-control-solid font-monospace");
            builder.AddAttribute(80, "readonly", true);
            builder.AddAttribute(81, "value", formModel.CertPassword);
            builder.CloseElement();
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "input-group-append");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "type", "button");
            builder.AddAttribute(86, "class", "btn btn-light font-weight-bold");
            builder.AddAttribute(87, "title", "Copy password");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyCertPasswordAsync));
            builder.AddMarkupContent(89, "<i class=\"flaticon2-copy icon-sm\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Otherwise the password is typed into a masked input, and editing it clears a
            // previous pass like any other field.
            AddTextInput(builder, 90, "password", editingId.HasValue ? "••••••••" : "Optional", formModel.CertPassword,
                value => formModel.CertPassword = value, () => formModel.CertPassword);
        }
        builder.AddMarkupContent(91, "<span class=\"form-text text-muted\">Saved securely on this computer (only this app can use it on this machine).</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// One radio of the certificate source group; it is checked when CertSource equals its value,
    /// and only the newly selected radio raises onchange.
    /// </summary>
    private void AddCertSourceRadio(RenderTreeBuilder builder, int sequence, string source, string labelClass, string caption)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", labelClass);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "radio");
        builder.AddAttribute(4, "name", "certSource");
        builder.AddAttribute(5, "checked", formModel.CertSource == source);
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetCertSource(source)));
        builder.CloseElement();
        builder.AddMarkupContent(7, "<span class=\"mr-2\"></span>");
        builder.AddContent(8, caption);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Adds a bound text input; every edit requires a fresh connection test.</summary>
    private void AddTextInput(RenderTreeBuilder builder, int sequence, string? inputType, string placeholder,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        // Wrapped in a region keyed by the caller's sequence so that several inputs in one builder
        // do not clash on the fixed numbers inside.
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputText>(0);
        // Without an input type the component renders its default text input; "password" masks the
        // value.
        if (inputType is not null)
            builder.AddComponentParameter(1, "type", inputType);
        builder.AddComponentParameter(2, "class", "form-control form-control-solid");
        builder.AddComponentParameter(3, "placeholder", placeholder);
        builder.AddComponentParameter(4, "Value", value);
        // Each change stores the new value through the caller's setter and then clears any earlier
        // pass, which keeps the test-before-save rule for every text field.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, newValue =>
        {
            setValue(newValue);
            InvalidateConnectionTest();
        }));
        // ValueExpression tells InputText which model property it edits, which the EditForm uses
        // to track that field.
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Footer buttons: Test Connection, Cancel, and Save/Update, whose enabled state encodes the
    /// test-before-save order.
    /// </summary>
    private void BuildFormFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-light font-weight-bold mr-auto");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnectionFromFormAsync));
        // A test cannot start during a save or another test.
        builder.AddAttribute(3, "disabled", isSaving || isTesting);
        if (isTesting)
            builder.AddMarkupContent(4, "<span class=\"spinner-border spinner-border-sm mr-1\"></span>");
        else
            builder.AddMarkupContent(5, "<i class=\"flaticon2-refresh-arrow icon-sm mr-1\"></i>");
        builder.AddContent(6, "Test Connection");
        builder.CloseElement();

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-light font-weight-bold");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFormModal));
        builder.AddContent(10, "Cancel");
        builder.CloseElement();

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "btn btn-primary font-weight-bold");
        // Save is routed through TriggerFormSubmit to SaveAsync directly, because these buttons
        // render outside the EditForm.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerFormSubmit));
        // Save stays disabled until a test passes on the current data; SaveAsync repeats the check
        // itself.
        builder.AddAttribute(14, "disabled", isSaving || !testSuccess);
        if (isSaving)
            builder.AddMarkupContent(15, "<span class=\"spinner-border spinner-border-sm mr-1\"></span>");
        builder.AddContent(16, editingId.HasValue ? "Update" : "Save");
        builder.CloseElement();
    }

    /// <summary>
    /// Read-only details modal; both its Close button and IsOpenChanged only set showDetailModal.
    /// </summary>
    private void BuildDetailModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(0);
        builder.AddComponentParameter(1, "Title", "Instance Details");
        builder.AddComponentParameter(2, "Size", "lg");
        builder.AddComponentParameter(3, "IsOpen", showDetailModal);
        builder.AddComponentParameter(4, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => showDetailModal = value));
        builder.AddAttribute(5, "BodyContent", (RenderFragment)BuildDetailBody);
        builder.AddAttribute(6, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(0, "button");
            footer.AddAttribute(1, "class", "btn btn-light font-weight-bold");
            footer.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDetailModal = false));
            footer.AddContent(3, "Close");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildDetailBody(RenderTreeBuilder builder)
    {
        // Nothing is drawn before a row has been chosen.
        if (detailInstance is null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");

        AddDetailText(builder, 2, "col-lg-6 mb-5", "Name", detailInstance.Name, "text-dark-50 font-weight-bold");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col-lg-6 mb-5");
        builder.AddMarkupContent(5, DetailLabel("Type"));
        if (detailInstance.Type == "OnPrem")
            builder.AddMarkupContent(6, "<span class=\"label label-light-warning label-inline font-weight-bold\">Exchange Server</span>");
        else
            builder.AddMarkupContent(7, "<span class=\"label label-light-primary label-inline font-weight-bold\">Exchange Online</span>");
        builder.CloseElement();

        // Any type other than "OnPrem" shows the Exchange Online details.
        if (detailInstance.Type == "OnPrem")
        {
            builder.OpenRegion(8);
            BuildOnPremDetails(builder, detailInstance);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(9);
            BuildExchangeOnlineDetails(builder, detailInstance);
            builder.CloseRegion();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-lg-6 mb-5");
        builder.AddMarkupContent(12, DetailLabel("Status"));
        if (detailInstance.IsEnabled)
            builder.AddMarkupContent(13, "<span class=\"label label-light-success label-inline font-weight-bold\">Enabled</span>");
        else
            builder.AddMarkupContent(14, "<span class=\"label label-light-danger label-inline font-weight-bold\">Disabled</span>");
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "col-lg-6 mb-5");
        builder.AddMarkupContent(17, DetailLabel("Last Updated"));
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "text-dark-50 font-weight-bold");
        builder.AddContent(20, UserPrefs.FormatDateTime(detailInstance.UpdatedUtc));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// When no remote PowerShell host is stored, GetRemotePowerShellComputerName supplies the value
    /// shown, so older rows still display a server.
    /// </summary>
    private static void BuildOnPremDetails(RenderTreeBuilder builder, ExchangeInstanceDto inst)
    {
        var onPrem = inst.AsOnPrem();
        var exchangeHost = string.IsNullOrWhiteSpace(onPrem.RemotePowerShellHost)
            ? onPrem.GetRemotePowerShellComputerName()
            : onPrem.RemotePowerShellHost;

        AddDetailText(builder, 0, "col-lg-6 mb-5", "Exchange Server IP Address or FQDN", exchangeHost,
            "text-dark-50 font-weight-bold text-break");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "col-lg-6 mb-5");
        builder.AddMarkupContent(3, DetailLabel("Exchange HTTPS"));
        // Shows strict or relaxed TLS from the stored flag alone; the relaxed text notes that
        // certificate checks are skipped.
        if (onPrem.UseSecureConnection)
        {
            builder.AddMarkupContent(4, "<span class=\"label label-light-success label-inline font-weight-bold\">Strict TLS</span>");
            builder.AddMarkupContent(5, "<span class=\"text-muted font-size-sm d-block mt-1\">Certificate validated</span>");
        }
        else
        {
            builder.AddMarkupContent(6, "<span class=\"label label-light-warning label-inline font-weight-bold\">Relaxed TLS</span>");
            builder.AddMarkupContent(7, "<span class=\"text-muted font-size-sm d-block mt-1\">HTTPS — CA/CN/revocation checks skipped</span>");
        }
        builder.CloseElement();

        // A blank domain controller or root OU is shown as "Not set" instead of an empty cell.
        AddOptionalDetailText(builder, 8, "col-lg-12 mb-5", "Domain Controller", onPrem.DomainController);
        AddOptionalDetailText(builder, 9, "col-lg-12 mb-5", "Root OU (optional)", onPrem.RootOu);
        AddDetailText(builder, 10, "col-lg-6 mb-5", "Username", onPrem.Username, "text-dark-50 font-weight-bold");
        // The password is always shown as a fixed mask; no stored value is read.
        builder.AddMarkupContent(11, "<div class=\"col-lg-6 mb-5\">" + DetailLabel("Password") +
            "<span class=\"text-muted font-weight-bold font-size-sm\">••••••••  (stored encrypted)</span></div>");
    }

    /// <summary>
    /// Shows tenant, client id, certificate file (display name and full path) and whether a
    /// certificate password is stored.
    /// </summary>
    private static void BuildExchangeOnlineDetails(RenderTreeBuilder builder, ExchangeInstanceDto inst)
    {
        var online = inst.AsExchangeOnline();

        AddDetailText(builder, 0, "col-lg-6 mb-5", "Tenant Name", online.TenantName, "text-dark-50 font-weight-bold");
        AddDetailText(builder, 1, "col-lg-6 mb-5", "Client ID", online.ClientId, "text-dark-50 font-weight-bold text-break");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-lg-8 mb-5");
        builder.AddMarkupContent(4, DetailLabel("Certificate File"));
        // An empty path shows "Not configured" instead of a blank cell.
        if (string.IsNullOrEmpty(online.CertificatePath))
        {
            builder.AddMarkupContent(5, "<span class=\"text-muted font-size-sm\">Not configured</span>");
        }
        else
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "text-dark-50 font-weight-bold");
            builder.AddContent(8, CertificateStorageService.GetDisplayName(online.CertificatePath));
            builder.CloseElement();
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "text-muted font-size-xs mt-1");
            builder.AddContent(11, online.CertificatePath);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Only the presence of an encrypted password is shown, never its content.
        AddDetailText(builder, 12, "col-lg-4 mb-5", "Cert Password",
            string.IsNullOrEmpty(online.EncryptedCertPassword) ? "Not set" : "•••••••• (stored encrypted)",
            "text-muted font-weight-bold font-size-sm");
    }

    /// <summary>
    /// Builds raw label markup by concatenation; callers pass fixed label strings.
    /// </summary>
    private static string DetailLabel(string text) =>
        "<label class=\"font-weight-bolder text-dark font-size-sm d-block mb-1\">" + text + "</label>";

    /// <summary>
    /// AddContent encodes the value as text; a null value renders an empty span.
    /// </summary>
    private static void AddDetailText(RenderTreeBuilder builder, int sequence, string columnClass, string label,
        string? value, string valueClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.AddMarkupContent(2, DetailLabel(label));
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", valueClass);
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Like AddDetailText, but a null or whitespace value shows a muted "Not set" instead of an
    /// empty cell.
    /// </summary>
    private static void AddOptionalDetailText(RenderTreeBuilder builder, int sequence, string columnClass, string label,
        string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.AddMarkupContent(2, DetailLabel(label));
        if (string.IsNullOrWhiteSpace(value))
        {
            builder.AddMarkupContent(3, "<span class=\"text-muted font-size-sm\">Not set</span>");
        }
        else
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "text-dark-50 font-weight-bold text-break");
            builder.AddContent(6, value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Delete confirmation shell; closing it through IsOpenChanged or Cancel deletes nothing.
    /// </summary>
    private void BuildDeleteConfirmModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(0);
        builder.AddComponentParameter(1, "Title", "Confirm Delete");
        builder.AddComponentParameter(2, "Size", "lg");
        builder.AddComponentParameter(3, "IsOpen", showDeleteConfirm);
        builder.AddComponentParameter(4, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => showDeleteConfirm = value));
        builder.AddAttribute(5, "BodyContent", (RenderFragment)BuildDeleteConfirmBody);
        builder.AddAttribute(6, "FooterContent", (RenderFragment)BuildDeleteConfirmFooter);
        builder.CloseComponent();
    }

    private void BuildDeleteConfirmBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "text-center py-4");
        builder.AddMarkupContent(2,
            "<span class=\"svg-icon svg-icon-5x svg-icon-danger mb-4 d-block\"><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"48\" height=\"48\" viewBox=\"0 0 24 24\" fill=\"#F64E60\">" +
            "<path d=\"M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M13,17h-2v-2h2V17z M13,13h-2V7h2V13z\"></path></svg></span>");
        builder.AddMarkupContent(3, "<p class=\"font-weight-bold text-dark mb-1\">Are you sure?</p>");
        builder.AddMarkupContent(4, "<p class=\"text-dark-50 font-size-sm mb-1\">You are about to delete:</p>");
        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "font-weight-bolder");
        // The name captured by OpenDeleteConfirm is shown, so the user sees which row will be
        // deleted.
        builder.AddContent(7, deleteConfirmName);
        builder.CloseElement();
        builder.AddMarkupContent(8, "<p class=\"text-muted font-size-xs\">This action cannot be undone.</p>");
        builder.CloseElement();
    }

    /// <summary>
    /// Cancel only hides the dialog; Delete runs ConfirmDeleteAsync on the captured id.
    /// </summary>
    private void BuildDeleteConfirmFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-secondary font-weight-bold mr-2");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
        builder.AddContent(3, "Cancel");
        builder.CloseElement();

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "btn btn-danger font-weight-bold");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
        builder.AddMarkupContent(7, "<i class=\"flaticon2-delete icon-sm mr-1\"></i> Delete");
        builder.CloseElement();
    }

    // ---------------------------------------------------------- inline form model

    private sealed class InstanceFormModel
    {
        /// <summary>
        /// Required only when saving; the test runs even with a blank name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "OnPrem", so a new form opens on the on-prem field block.
        /// </summary>
        public string Type { get; set; } = "OnPrem";

        // --- OnPrem ---
        public string RemotePowerShellHost { get; set; } = string.Empty;
        /// <summary>
        /// May stay empty until a successful test fills it; SaveAsync requires it for on-prem
        /// instances.
        /// </summary>
        public string DomainController { get; set; } = string.Empty;
        /// <summary>Optional searchbase; empty = whole domain.</summary>
        public string RootOu { get; set; } = string.Empty;
        public bool UseSecureConnection { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        // --- ExchangeOnline ---
        public string TenantName { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string CertSource { get; set; } = "Existing"; // "Existing" or "Generated"
        /// <summary>
        /// Holds either the stored certificate path (Edit mode) or the path of a freshly generated
        /// PFX; Add mode clears it when switching back to Existing.
        /// </summary>
        public string ExistingCertPath { get; set; } = string.Empty;
        /// <summary>
        /// For a generated certificate this is the password produced with it; otherwise whatever
        /// the user typed, possibly empty.
        /// </summary>
        public string CertPassword { get; set; } = string.Empty;

        // --- Generated certificate state ---
        public Guid? PendingInstanceId { get; set; }
        /// <summary>
        /// True only after a successful GenerateCertificateAsync in this form session; reset when
        /// switching to Existing in Add mode.
        /// </summary>
        public bool CertGenerated { get; set; }
        /// <summary>
        /// Public certificate bytes kept for the .cer download; cleared whenever the source goes
        /// back to Existing.
        /// </summary>
        public byte[]? GeneratedCerBytes { get; set; }
        /// <summary>
        /// A pending browser upload; it is written to disk only during a test (temporary copy) or a
        /// save (permanent copy).
        /// </summary>
        public IBrowserFile? CertFile { get; set; }

        /// <summary>
        /// Restores every property to the same defaults as the initializers, including a null
        /// PendingInstanceId, which OpenAddModal replaces right after.
        /// </summary>
        public void Reset()
        {
            Name = string.Empty;
            Type = "OnPrem";
            UseSecureConnection = false;
            RemotePowerShellHost = string.Empty;
            DomainController = string.Empty;
            RootOu = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            TenantName = string.Empty;
            ClientId = string.Empty;
            CertSource = "Existing";
            PendingInstanceId = null;
            CertGenerated = false;
            GeneratedCerBytes = null;
            CertFile = null;
            ExistingCertPath = string.Empty;
            CertPassword = string.Empty;
        }
    }
}
