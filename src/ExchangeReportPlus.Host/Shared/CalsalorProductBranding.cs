using ExchangeReportPlus.Host;

namespace ExchangeReportPlus.Shared;

/// <summary>
/// Branding of the current circuit: the company label in the top bar and the chart preferences
/// that reports use.
/// </summary>
public sealed class CalsalorProductBranding
{
    public string CompanyName { get; private set; } = AppBranding.CompanyName;

    public ReportPreferences Preferences { get; private set; } = new("default", true, true);

    /// <summary>
    /// Empty metadata (as sent while the licence is blocked) resets the label to the product's own.
    /// </summary>
    public void ApplyMarketplace(MarketplaceMetadata metadata, ReportPreferences preferences)
    {
        CompanyName = AppBranding.CompanyName;
        Preferences = preferences;
    }
}

/// <summary>Branding the marketplace supplies with its catalogue; none is defined yet.</summary>
public sealed class MarketplaceMetadata;

public sealed record ReportPreferences(string ChartPaletteName, bool ShowGridLines, bool ShowDataLabels);
