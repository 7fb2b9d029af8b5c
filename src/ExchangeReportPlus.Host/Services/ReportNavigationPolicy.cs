namespace ExchangeReportPlus.Host.Services;

public static class ReportNavigationPolicy
{
    private static readonly string[] ExemptPaths = ["/license-blocked", "/settings", "/login", "/Error", "/not-found"];

    /// <summary>
    /// Pages that stay open while the licence blocks: the blocked page itself, Settings (where a
    /// licence is activated), sign-in and account endpoints, and the error pages.
    /// </summary>
    public static bool IsExemptFromLicenseBlock(string localPath)
    {
        var path = localPath.Length > 1 ? localPath.TrimEnd('/') : localPath;
        return ExemptPaths.Contains(path, StringComparer.OrdinalIgnoreCase)
               || path.StartsWith("/account/", StringComparison.OrdinalIgnoreCase);
    }
}
