namespace ExchangeReportPlus.Host.Services;

public static class ReportCellDisplayHelper
{
    /// <summary>
    /// MultiLine cells: split comma-separated values into one line each,
    /// joined with the environment newline.
    /// </summary>
    public static string FormatMultilineDisplay(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Reached when only commas and spaces remain, e.g. " , ,", returning that text trimmed.
        if (parts.Length == 0)
            return raw.Trim();
        if (parts.Length == 1)
            return parts[0];

        var lines = new string[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            lines[i] = i < parts.Length - 1 ? parts[i] + "," : parts[i];

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>ScrollText: trim only.</summary>
    public static string FormatScrollTextDisplay(string? raw)
        => string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim();
}
