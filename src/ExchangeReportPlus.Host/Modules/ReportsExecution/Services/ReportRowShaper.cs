/*
 * Converts PowerShell output objects, or a scriptless report's column list, into rows keyed
 * case-insensitively by field. Cells are reduced to JSON-friendly values: numbers, strings,
 * booleans or null. KeepSelected then narrows any such rows to the chosen fields.
 */
using System.Collections;
using System.Globalization;
using System.Management.Automation;
using ExchangeReportPlus.Infrastructure.Database;

namespace ExchangeReportPlus.Modules.ReportsExecution.Services;

/// <summary>Turns script output (or a scriptless report's columns) into result rows: field → JSON value.</summary>
public static class ReportRowShaper
{
    /// <summary>One row per output object, its properties as the row's keys.</summary>
    public static List<Dictionary<string, object?>> FromOutput(IEnumerable<PSObject?> output)
        => output.Where(o => o is not null)
            .Select(o => o!.Properties.ToDictionary(p => p.Name, p => ToCell(p.Value), StringComparer.OrdinalIgnoreCase))
            .ToList();

    /// <summary>Sample rows for a report with no script, valued by each column's type.</summary>
    public static List<Dictionary<string, object?>> Sample(IReadOnlyList<ColumnDefinition> columns, int count)
        => Enumerable.Range(1, count)
            .Select(i => columns.ToDictionary(c => c.Field, c => SampleValue(c, i), StringComparer.OrdinalIgnoreCase))
            .ToList();

    /// <summary>Keeps the comma-separated selected fields and their "&lt;Field&gt;Bytes" companions; no selection keeps all.</summary>
    public static List<Dictionary<string, object?>> KeepSelected(List<Dictionary<string, object?>> rows, string? selectedColumns)
    {
        // "Name, Size" becomes {Name, Size}; empty entries and spaces are dropped, so a blank or
        // missing selection keeps every column.
        var selected = (selectedColumns ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Count == 0) return rows;

        // && binds tighter than ||: "SizeBytes" is kept when "Size" is selected, since key[..^5]
        // strips the five letters of "Bytes".
        bool Keep(string key) => selected.Contains(key)
            || key.EndsWith("Bytes", StringComparison.OrdinalIgnoreCase) && selected.Contains(key[..^5]);
        return rows.Select(r => r.Where(kv => Keep(kv.Key)).ToDictionary(StringComparer.OrdinalIgnoreCase)).ToList();
    }

    private static object? ToCell(object? value)
    {
        // A value wrapped in a PSObject is unwrapped, so the underlying object decides how the
        // cell is written.
        var v = value is PSObject ps ? ps.BaseObject : value;
        // Dates become ISO 8601 round-trip text. Collections are flattened recursively to one
        // comma-separated string, so @(1, @(2, 3)) gives "1, 2, 3". Strings match the first arm
        // before the IEnumerable one.
        return v switch
        {
            null or string or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => v,
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("o", CultureInfo.InvariantCulture),
            IEnumerable e => string.Join(", ", e.Cast<object?>().Select(x => Convert.ToString(ToCell(x), CultureInfo.InvariantCulture))),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Row i, counted from 1, gives 10·i for numbers, true on odd rows, the date i days before
    /// today, and Enabled on odd rows. Any other type gives "Label i", using the field name when
    /// the label is blank; a null type also takes this last branch.
    /// </summary>
    private static object? SampleValue(ColumnDefinition column, int i) => column.Type?.ToLowerInvariant() switch
    {
        "number" => i * 10L,
        "boolean" => i % 2 == 1,
        "date" => DateTime.UtcNow.Date.AddDays(-i).ToString("o", CultureInfo.InvariantCulture),
        "badge" => i % 2 == 1 ? "Enabled" : "Disabled",
        _ => $"{(string.IsNullOrWhiteSpace(column.Label) ? column.Field : column.Label)} {i}",
    };
}
