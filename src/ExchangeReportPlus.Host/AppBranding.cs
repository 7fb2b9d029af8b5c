namespace ExchangeReportPlus.Host;

/// <summary>
/// Central place to tweak product naming and visuals.
/// </summary>
public static class AppBranding
{
    // Public branding tokens
    public const string ProductName = "ReportEx";
    /// <summary>
    /// These tokens are compile-time constants, so changing one needs a rebuild of every assembly
    /// that reads them.
    /// </summary>
    public const string CompanyName = "Northwind Systems Ltd.";

    // Brand assets (relative to wwwroot/)
    public const string LogoPath = "branding/reportex-logo.png?v=7";
    public const string ShortLogoPath = "branding/reportex-icon.png?v=1";
    public const string FaviconPath = "branding/reportex-favicon.png?v=4";

    private static string _browserTitle = ProductName;

    public static void Configure(string browserTitle)
    {
        // A blank or whitespace-only title falls back to the product name, so the browser title is
        // never empty.
        _browserTitle = string.IsNullOrWhiteSpace(browserTitle) ? ProductName : browserTitle;
    }

    /// <summary>
    /// Every page gets the same configured title.
    /// </summary>
    public static string PageTitle(string page) => _browserTitle;
}
