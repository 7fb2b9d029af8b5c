/*
 * Carries one stored report run to the UI and the exporters, keeping the raw JSON columns as text
 * and parsing them on demand. Phases reads the timing JSON for the breakdown labels, and GetRows
 * reads the result rows for CSV and PDF export. Unreadable JSON in either gives an empty result
 * instead of an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace ExchangeReportPlus.Modules.ReportsExecution;

/// <summary>One stored run (table ReportExecutions) with display labels.</summary>
public sealed class ReportExecutionDto
{
    public Guid Id { get; init; }
    public Guid ReportDefinitionId { get; init; }
    public Guid ExchangeInstanceId { get; init; }
    public string ReportName { get; init; } = string.Empty;
    public string InstanceName { get; init; } = string.Empty;
    public string ParametersJson { get; init; } = "{}";
    public string Status { get; init; } = string.Empty;
    public string? ErrorMessage { get; init; }
    public string ResultJson { get; init; } = "[]";
    public int RowCount { get; init; }
    public long DurationMs { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
    public bool IsSaved { get; init; }
    public string SavedLabel { get; init; } = string.Empty;
    /// <summary>Phase name → milliseconds, e.g. {"Verify":12,"Script":1800,"Shape":4}; empty = no breakdown.</summary>
    public string TimingJson { get; init; } = string.Empty;
    /// <summary>False once the report definition is gone or removed from this host.</summary>
    public bool ReportInstalledOnHost { get; init; }

    /// <summary>
    /// 65,000 ms falls in the last branch: 65000 / 60000 = 1 minute and 65 % 60 = 5 seconds, shown
    /// as "1 m 05 s"; 59,999 ms shows as "60.0 s" because one decimal rounds up.
    /// </summary>
    public string DurationLabel => FormatDuration(DurationMs);
    public bool HasTimingBreakdown => Phases.Count > 0;
    /// <summary>
    /// Phases is parsed again on each read; {"Verify":12,"Script":1800} gives "Verify 12 ms ·
    /// Script 1.8 s".
    /// </summary>
    public string TimingBreakdownLabel => string.Join(" · ", Phases.Select(p => $"{p.Key} {FormatDuration(p.Value)}"));
    public string TimingTotalLabel => $"Total {DurationLabel}";

    private Dictionary<string, long> Phases
    {
        get
        {
            if (string.IsNullOrWhiteSpace(TimingJson)) return [];
            try { return JsonSerializer.Deserialize<Dictionary<string, long>>(TimingJson) ?? []; }
            catch (JsonException) { return []; }
        }
    }

    /// <summary>The stored rows; keys match case-insensitively.</summary>
    public List<Dictionary<string, JsonElement>> GetRows()
    {
        try
        {
            // A JSON null deserializes to null and becomes an empty list.
            var rows = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(ResultJson) ?? [];
            // Each row is copied into a case-insensitive dictionary because the deserializer
            // builds dictionaries with the default ordinal comparer.
            return rows.Select(r => new Dictionary<string, JsonElement>(r, StringComparer.OrdinalIgnoreCase)).ToList();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>"850 ms", "2.4 s", "1 m 05 s".</summary>
    public static string FormatDuration(long ms) => ms switch
    {
        < 1000 => $"{ms} ms",
        < 60_000 => (ms / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " s",
        _ => $"{ms / 60_000} m {ms / 1000 % 60:00} s",
    };
}
