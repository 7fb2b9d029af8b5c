namespace ExchangeReportPlus.Host.Components.Layout;

/// <summary>
/// Represents a single item in the breadcrumb trail.
/// </summary>
public sealed record BreadcrumbItem(
    string Label,
    string Href = "#",
    bool IsActive = false);
