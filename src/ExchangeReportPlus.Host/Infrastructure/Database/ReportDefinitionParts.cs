/*
 * Element types of the JSON arrays in ReportDefinition.ColumnsJson and ParametersJson. Their
 * initializers are the values used when a JSON entry leaves a property out.
 */
namespace ExchangeReportPlus.Infrastructure.Database;

/// <summary>One entry of ReportDefinition.ColumnsJson.</summary>
public class ColumnDefinition
{
    public string Field { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>"text" (default), "number", "boolean", "date", "badge", "multiline" or "scrolltext".</summary>
    public string Type { get; set; } = "text";
    public string? HelpText { get; set; }
    public string Width { get; set; } = string.Empty;
    /// <summary>
    /// An entry without these keys reads as sortable and shown by default.
    /// </summary>
    public bool Sortable { get; set; } = true;
    public bool IsDefault { get; set; } = true;
}

/// <summary>One entry of ReportDefinition.ParametersJson.</summary>
public class ParameterDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>"text" (default), "select", "date", "number" or "checkbox".</summary>
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    public string? HelpText { get; set; }
    public string? Placeholder { get; set; }
    public string? DefaultValue { get; set; }
    /// <summary>
    /// Empty when the JSON entry lists no options.
    /// </summary>
    public List<ParameterOption> Options { get; set; } = [];
}

public class ParameterOption
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
