/*
 * Backs the settings page, which saves the user's date display format and shows or changes the
 * product license. On start it loads the saved format and then calls RefreshLicenseStatusAsync.
 * That method reads the gate status, the license detail and any stored blocked state, and
 * ApplyLicenseDetailDisplay rebuilds every license field and button flag from them. Activate,
 * upgrade and deactivate each set their own busy flag, call the license service, refresh, write an
 * audit entry and show a toast, and their finally blocks clear the flag. Expiry dates are
 * formatted with selectedFormat, so the format must be loaded before the license display is built.
 */
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure;
using ExchangeReportPlus.Modules.DesignSystem;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Pages;

[Route("/settings")]
public partial class Settings
{
    private string selectedFormat = "dd/MMM/yyyy";
    private bool isSavingDisplay;

    /// <summary>
    /// Placeholder status shown until the first RefreshLicenseStatusAsync replaces it.
    /// </summary>
    private ReportLicenseStatus licenseStatus = new ReportLicenseStatus(ReportLicenseMode.Demo, true, 0, 10, 0, Array.Empty<Guid>(), null, null);
    private string? licenseStatusDisplay;
    private string? licenseTypeDisplay;
    private string? activationStatusDisplay;
    private string? licenseExpiryDisplay;
    /// <summary>
    /// ApplyLicenseDetailDisplay never resets this label, so it keeps the last label set by
    /// ApplyExpiryDisplay.
    /// </summary>
    private string licenseExpiryFieldLabel = "Expires on";
    private string LicenseStatusInputClass = string.Empty;
    private string ActivationStatusInputClass = string.Empty;

    private string licenseKeyInput = string.Empty;
    private LicenseKeyUiMode licenseKeyUiMode = LicenseKeyUiMode.EnterNewKey;
    private bool showActivateButton;
    private bool showUpgradeDeactivateButtons;
    private bool licenseKeyReadOnly;
    private bool isActivatingLicense;
    private bool isUpgradingLicense;
    private bool isDeactivatingLicense;
    /// <summary>
    /// Combines the three action flags so one check covers any license action in progress.
    /// </summary>
    private bool isLicenseActionRunning => isActivatingLicense || isUpgradingLicense || isDeactivatingLicense;

    [CascadingParameter]
    private MainLayout? layout { get; set; }

    [Inject]
    private IReportMenuRefreshHub ReportMenuHub { get; set; } = default!;

    [Inject]
    private IReportLicenseGate LicenseGate { get; set; } = default!;

    [Inject]
    private ILicenseService LicenseService { get; set; } = default!;

    [Inject]
    private ToastService Toast { get; set; } = default!;

    [Inject]
    private AuditLogService Audit { get; set; } = default!;

    [Inject]
    private IUserPreferencesService Prefs { get; set; } = default!;

    protected override void OnInitialized()
    {
        // If no MainLayout cascades in, layout is null and the title and breadcrumbs are skipped.
        layout?.SetPageTitle("Settings", [
            new BreadcrumbItem("Administration", "#"),
            new BreadcrumbItem("Settings", "/settings", IsActive: true)]);
    }

    protected override async Task OnInitializedAsync()
    {
        await Prefs.InitializeAsync();
        selectedFormat = await Prefs.GetDateFormatAsync();
        // Runs after the format is loaded because the expiry text is built from selectedFormat.
        await RefreshLicenseStatusAsync();
    }

    private async Task SaveDisplayAsync()
    {
        isSavingDisplay = true;
        try
        {
            await Prefs.SetDateFormatAsync(selectedFormat);
            await Audit.AppendAsync(
                AuditAction.SettingsUpdated,
                AuditStatus.Success,
                "Settings",
                $"Date display format saved as '{selectedFormat}'.");
            Toast.Success("Display settings saved.");
        }
        finally
        {
            // Cleared in finally so a failed save or audit write still ends the saving state; the
            // exception still propagates and no success toast is shown.
            isSavingDisplay = false;
        }
    }

    private async Task RefreshLicenseStatusAsync()
    {
        // Blocked state is resolved from the fresh detail before the display is built, and the
        // menu hub is notified only after the fields are set.
        licenseStatus = await LicenseGate.GetStatusAsync();
        var detail = await LicenseService.GetDetailAsync();
        var blockedState = await ResolveBlockedStateAsync(detail);
        ApplyLicenseDetailDisplay(detail, blockedState);
        ReportMenuHub.NotifyLicenseChanged();
    }

    /// <summary>
    /// Keeps a stored blocked state only while it still applies: always for HardBlocked, otherwise
    /// only if the detail still reports a block. For example, a stored UpgradeRequired whose detail
    /// is no longer blocked is cleared from the service and treated as null.
    /// </summary>
    private async Task<LicenseBlockedState?> ResolveBlockedStateAsync(LicenseDetailDto detail)
    {
        var blocked = await LicenseService.GetBlockedStateAsync();
        if (blocked is null)
            return null;

        if (blocked.Phase == LicenseBlockedUiPhase.HardBlocked)
            return blocked;

        if (detail.IsBlocked || LicenseDisplayResolver.IsBlocked(detail.ErrorReason))
            return blocked;

        await LicenseService.ClearBlockedStateAsync();
        return null;
    }

    private void ApplyLicenseDetailDisplay(LicenseDetailDto detail, LicenseBlockedState? blockedState)
    {
        // Every flag and field is reset first so nothing from an earlier license state carries
        // over; each branch below sets only what it shows.
        showActivateButton = false;
        showUpgradeDeactivateButtons = false;
        licenseKeyUiMode = LicenseKeyUiModeResolver.Resolve(detail);
        licenseKeyReadOnly = licenseKeyUiMode == LicenseKeyUiMode.KeyAlreadyEntered
                             || blockedState?.Phase == LicenseBlockedUiPhase.UpgradeRequired;
        // A masked key is shown when a key exists or is being upgraded. A new-key entry starts
        // blank.
        licenseKeyInput = licenseKeyUiMode is LicenseKeyUiMode.KeyAlreadyEntered or LicenseKeyUiMode.UpgradeExistingKey
            ? detail.MaskedLicenseKey ?? string.Empty
            : string.Empty;

        licenseStatusDisplay = detail.LicenseStatusDisplay;
        licenseTypeDisplay = null;
        licenseExpiryDisplay = null;
        activationStatusDisplay = detail.ActivationStatusDisplay;
        LicenseStatusInputClass = string.Empty;
        ActivationStatusInputClass = string.Empty;

        // UpgradeRequired takes precedence over all other states. The page shows not-activated in
        // red, falls back to a Licensed status when the detail has none, and offers only Activate.
        if (blockedState?.Phase == LicenseBlockedUiPhase.UpgradeRequired)
        {
            activationStatusDisplay = LicenseDisplayResolver.ToActivationStatusDisplay("NotActivated");
            ActivationStatusInputClass = "text-danger font-weight-bold";
            licenseStatusDisplay = string.IsNullOrEmpty(detail.LicenseStatusDisplay)
                ? LicenseDisplayResolver.ToLicenseStatusDisplay("Licensed")
                : detail.LicenseStatusDisplay;
            licenseTypeDisplay = string.IsNullOrEmpty(detail.LicenseTypeDisplay)
                ? null
                : detail.LicenseTypeDisplay;
            ApplyExpiryDisplay(detail);
            showActivateButton = true;
            return;
        }

        // A hard block, or a blocked detail that is not locally activated, shows Blocked and
        // offers upgrade and deactivate instead of activation.
        if (blockedState?.Phase == LicenseBlockedUiPhase.HardBlocked ||
            (detail.IsBlocked && !detail.IsLocallyActivated))
        {
            licenseStatusDisplay = LicenseDisplayResolver.ToLicenseStatusDisplay("Blocked");
            activationStatusDisplay = LicenseDisplayResolver.ToActivationStatusDisplay("Blocked");
            ActivationStatusInputClass = "text-danger font-weight-bold";
            licenseTypeDisplay = string.IsNullOrEmpty(detail.LicenseTypeDisplay)
                ? null
                : detail.LicenseTypeDisplay;
            ApplyExpiryDisplay(detail);
            showUpgradeDeactivateButtons = true;
            return;
        }

        // The colour class follows the raw ActivationStatus string, and any value not listed gets
        // no class.
        ActivationStatusInputClass = detail.ActivationStatus switch
        {
            "Actived" => "text-success font-weight-bold",
            "Blocked" or "KeyExpired" or "NotActivated" => "text-danger font-weight-bold",
            "Demo" => "text-warning font-weight-bold",
            _ => string.Empty
        };

        // With no key entered, the license status is never highlighted, even for an expired demo.
        if (licenseKeyUiMode != LicenseKeyUiMode.EnterNewKey)
        {
            LicenseStatusInputClass = detail.LicenseStatus == "DemoExpired"
                ? "text-danger font-weight-bold"
                : string.Empty;
        }

        if (!detail.IsValid)
        {
            // An empty string becomes null so the field is treated as absent.
            activationStatusDisplay = string.IsNullOrEmpty(activationStatusDisplay) ? null : activationStatusDisplay;
            // An invalid license offers Activate only in the two key-entry modes.
            // UpgradeExistingKey gets no buttons here.
            if (licenseKeyUiMode is LicenseKeyUiMode.EnterNewKey or LicenseKeyUiMode.KeyAlreadyEntered)
                showActivateButton = true;
            return;
        }

        // An expired demo hides type, expiry and activation status, leaving only the license
        // status.
        if (detail.IsDemoExpired)
        {
            licenseTypeDisplay = null;
            licenseExpiryDisplay = null;
            activationStatusDisplay = null;
            if (licenseKeyUiMode is LicenseKeyUiMode.EnterNewKey or LicenseKeyUiMode.KeyAlreadyEntered)
                showActivateButton = true;
            return;
        }

        // A running demo shows its expiry but no license type.
        if (detail.IsDemoLicense)
        {
            ApplyExpiryDisplay(detail);
            if (licenseKeyUiMode is LicenseKeyUiMode.EnterNewKey or LicenseKeyUiMode.KeyAlreadyEntered)
                showActivateButton = true;
            return;
        }

        licenseTypeDisplay = string.IsNullOrEmpty(detail.LicenseTypeDisplay)
            ? null
            : detail.LicenseTypeDisplay;
        ApplyExpiryDisplay(detail);

        // Only UpgradeExistingKey switches a valid full license to the upgrade and deactivate
        // buttons.
        if (licenseKeyUiMode is LicenseKeyUiMode.EnterNewKey or LicenseKeyUiMode.KeyAlreadyEntered)
            showActivateButton = true;
        else if (licenseKeyUiMode == LicenseKeyUiMode.UpgradeExistingKey)
            showUpgradeDeactivateButtons = true;
    }

    private void ApplyExpiryDisplay(LicenseDetailDto detail)
    {
        // Monthly subscriptions never get an expiry row. licenseExpiryDisplay stays null, so the
        // markup hides the field.
        if (detail.LicenseType == "MonthlySubscription")
            return;

        // Without an expiry date or a label, licenseExpiryDisplay stays null from the reset in
        // ApplyLicenseDetailDisplay.
        if (detail.ExpiryDate is not { } expiry
            || string.IsNullOrEmpty(detail.ExpiryFieldLabel))
            return;

        licenseExpiryFieldLabel = detail.ExpiryFieldLabel;
        licenseExpiryDisplay = FormatLicenseExpiryDate(expiry);
    }

    private string FormatLicenseExpiryDate(DateOnly expiry)
    {
        // The user's format is used only if it is a known date-only entry. A format that includes
        // time, or one not in the list, falls back to dd/MMM/yyyy.
        var format = UserPreferencesService.DateFormats
            .FirstOrDefault(f => f.Value == selectedFormat && !f.IncludesTime)
            ?.Value ?? "dd/MMM/yyyy";

        // If the chosen pattern still throws during formatting, the fixed default pattern is used
        // instead.
        try
        {
            return expiry.ToString(format);
        }
        catch
        {
            return expiry.ToString("dd/MMM/yyyy");
        }
    }

    private async Task ActivateLicenseAsync()
    {
        // A blank or whitespace-only key is rejected before the busy flag is set, so no service
        // call is made.
        if (string.IsNullOrWhiteSpace(licenseKeyInput))
        {
            Toast.Error("Enter a license key.");
            return;
        }

        isActivatingLicense = true;
        try
        {
            var (ok, error) = await LicenseService.ActivateAsync(licenseKeyInput.Trim());
            if (!ok)
            {
                Toast.Error(error ?? "License activation failed.");
                // Refreshes even after a failure so the page shows whatever state the failed
                // attempt left behind.
                await RefreshLicenseStatusAsync();
                return;
            }

            await RefreshLicenseStatusAsync();
            await Audit.AppendAsync(
                AuditAction.SettingsUpdated,
                AuditStatus.Success,
                "Settings",
                "Product license activated.");
            Toast.Success("License activated.");
        }
        finally
        {
            isActivatingLicense = false;
        }
    }

    private async Task UpgradeLicenseAsync()
    {
        isUpgradingLicense = true;
        try
        {
            var (ok, error) = await LicenseService.UpgradeAsync();
            if (!ok)
            {
                Toast.Error(error ?? "License upgrade failed.");
                // After a failed upgrade, the page refreshes only if a blocked state is now
                // stored; otherwise the display is left as it was.
                var blocked = await LicenseService.GetBlockedStateAsync();
                if (blocked is not null)
                    await RefreshLicenseStatusAsync();
                return;
            }

            await RefreshLicenseStatusAsync();

            // The detail is read again after the refresh to check that the upgraded license
            // actually allows report runs. If it does not, the blocked state is kept and the
            // method stops without an audit entry.
            var detail = await LicenseService.GetDetailAsync();
            var decision = LicensedReportRules.EvaluateRun(detail);
            if (decision != ReportRunDecision.Allowed)
            {
                Toast.Error(UserFacingMessageFormatter.ForReportLicense(decision));
                return;
            }

            // The blocked state is cleared, then the page refreshes a second time so the display
            // drops the blocked phase it showed after the first refresh.
            await LicenseService.ClearBlockedStateAsync();
            await RefreshLicenseStatusAsync();
            await Audit.AppendAsync(
                AuditAction.SettingsUpdated,
                AuditStatus.Success,
                "Settings",
                "Product license upgraded.");
            Toast.Success("License upgraded.");
        }
        finally
        {
            isUpgradingLicense = false;
        }
    }

    private async Task DeactivateLicenseAsync()
    {
        isDeactivatingLicense = true;
        try
        {
            // A failed deactivation only shows the error and does not refresh the display.
            var (ok, error) = await LicenseService.DeactivateAsync();
            if (!ok)
            {
                Toast.Error(error ?? "License deactivation failed.");
                return;
            }

            await RefreshLicenseStatusAsync();
            await Audit.AppendAsync(
                AuditAction.SettingsUpdated,
                AuditStatus.Success,
                "Settings",
                "Product license deactivated.");
            Toast.Success("License deactivated.");
        }
        finally
        {
            isDeactivatingLicense = false;
        }
    }
}
