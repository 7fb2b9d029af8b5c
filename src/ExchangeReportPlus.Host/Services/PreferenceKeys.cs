/*
 * String constants used as preference key names. Each value equals its field's identifier, so a
 * reader can find the stored key from the code name.
 */
namespace ExchangeReportPlus.Host.Services;

public static class PreferenceKeys
{
    /// <summary>
    /// Renaming a field leaves its key string, and thus existing lookups, unchanged. Changing a
    /// value makes reads miss any entry saved under the old string.
    /// </summary>
    public const string ClientInstallationId = "ClientInstallationId";
    public const string DateDisplayFormat = "DateDisplayFormat";
    public const string RegistryUrlOverride = "RegistryUrlOverride";
    public const string RegistryClientIdOverride = "RegistryClientIdOverride";
    public const string RegistryClientSecretOverride = "RegistryClientSecretOverride";
    public const string ReportFavorites = "ReportFavorites";
    public const string ReportRecentlyViewed = "ReportRecentlyViewed";
    public const string ReportSearchScope = "ReportSearchScope";
    public const string InstallMeta = "InstallMeta";
    public const string LicenseAutoRefreshLastRun = "LicenseAutoRefreshLastRun";
    public const string LicenseBlockedReason = "LicenseBlockedReason";
    public const string LicenseBlockedPhase = "LicenseBlockedPhase";
    public const string DevLicenseMode = "DevLicenseMode";
    public const string DevLicenseKey = "DevLicenseKey";
    public const string DevLicenseActivatedUtc = "DevLicenseActivatedUtc";
}
