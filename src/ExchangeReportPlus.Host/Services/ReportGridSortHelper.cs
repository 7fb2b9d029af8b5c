/*
 * Sorts report rows held as JSON-element dictionaries by one column, using a two-key order: a rank
 * that puts missing, blank and sentinel values last, then a typed sort value. `ResolveSortField`
 * may swap the display field for a companion "…Bytes" field found in the first row. Each row's
 * value is then turned into a long, double or string. Booleans and Yes/No become 0/1, integer
 * columns become longs, date-shaped columns become UTC ticks, and size text becomes bytes.
 * `CompareValues` orders these mixed results, falling back to case-insensitive text comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ExchangeReportPlus.Infrastructure.Database;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Server-side sorting for paged report result sets.
/// Sort values are parsed from display strings
/// (sizes in KB/MB/GB/TB → bytes; dates → UTC ticks), without changing
/// displayed text.
/// <para>Empty or non-parseable values always sort last regardless of direction.</para>
/// </summary>
public static class ReportGridSortHelper
{
    /// <summary>
    /// Sort a row set in-memory by the specified field; empty / unparseable
    /// values always sort to the bottom.
    /// </summary>
    public static List<Dictionary<string, JsonElement>> SortRows(
        IEnumerable<Dictionary<string, JsonElement>> source,
        string field,
        bool ascending,
        ColumnDefinition? col)
    {
        // The resolved field is used for lookups, but `field` is still passed on because the
        // boolean, date and size checks in `GetSortValue` key off the name the caller asked for.
        var effectiveField = ResolveSortField(field, source);

        // This rank key is always ascending and direction only flips the secondary key, which is
        // how empty values stay last in both directions.
        var sorted = source.OrderBy(r => GetEmptyRank(r, effectiveField, col));

        return (ascending
            ? sorted.ThenBy(r => GetSortValue(r, effectiveField, col, field), ValueComparer)
            : sorted.ThenByDescending(r => GetSortValue(r, effectiveField, col, field), ValueComparer))
            .ToList();
    }

    /// <summary>
    /// Resolve the actual row property name for sorting. When sort key is "MailboxSize"
    /// but export rows only contain <c>MailboxSizeBytes</c>, sort uses the bytes key.
    /// </summary>
    public static string ResolveSortField(string field, IEnumerable<Dictionary<string, JsonElement>> source)
    {
        // Only the first row is inspected, so a "…Bytes" key present in later rows but not the
        // first is ignored.
        var first = source.FirstOrDefault();
        if (first is null) return field;

        var bytesKey = field + "Bytes";
        if (first.ContainsKey(bytesKey))
            return bytesKey;

        // Catches a caller casing such as "mailboxsize", where "mailboxsizeBytes" would miss the
        // row key if the dictionary's lookup does not ignore case.
        if (string.Equals(field, "MailboxSize", StringComparison.OrdinalIgnoreCase)
            && first.ContainsKey("MailboxSizeBytes"))
            return "MailboxSizeBytes";

        return field;
    }

    // ---------------------------------------------------------------- private

    // Sort date-shaped columns chronologically, never as strings.
    private static readonly HashSet<string> DateFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "LastActivityDate", "LastSignInTime", "LastLogonTime", "LastActivityTime",
        "LastAccessTime", "CreatedDate", "WhenCreated", "WhenChanged",
        "ModifiedDate", "Timestamp", "ReceivedTime", "LastMessageTime",
    };

    // Date formats without a UTC suffix; parsed as local time.
    private static readonly string[] DateParseFormats =
    [
        "d/MMM/yyyy H:mm",
        "dd/MMM/yyyy H:mm",
        "d/MMM/yyyy HH:mm",
        "dd/MMM/yyyy HH:mm",
        "d/MMM/yyyy h:mm tt",
        "dd/MMM/yyyy h:mm tt",
        "d/MMM/yyyy HH:mm:ss",
        "dd/MMM/yyyy HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "M/d/yyyy h:mm tt",
        "M/d/yyyy H:mm",
        "d/M/yyyy H:mm",
        "dd/MM/yyyy HH:mm",
        "g",
        "G",
        "f",
        "F",
    ];

    // Size-as-string columns that must sort by byte magnitude, not alphabetically.
    private static readonly HashSet<string> SizeTextFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "MailboxSize", "WarningQuota", "ProhibitSendQuota", "ProhibitSendReceiveQuota",
        "SendQuota", "SendReceiveQuota", "TotalItemSize", "DatabaseSize",
        "MessageSize", "TotalMessageSize", "LargestMessageSize", "AverageMessageSize",
    };

    // Sentinel strings that count as empty sort values.
    private static readonly HashSet<string> NonSortableSentinels = new(StringComparer.OrdinalIgnoreCase)
    {
        "N/A", "N/A — never active", "N/A - never active",
    };

    /// <summary>
    /// Matches text such as "1.5 GB (1,610,612,736 bytes)" and captures "1.5 GB" so the rounded
    /// unit value, not the bracketed count, is parsed.
    /// </summary>
    private static readonly Regex BytesSuffixRegex = new(
        @"^(.*)\s*\([0-9,]+ bytes\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts a plain or decimal number with an optional unit, e.g. "512", "2 KB" or "1.5gb";
    /// commas must already be removed.
    /// </summary>
    private static readonly Regex SizeTokenRegex = new(
        @"^(\d+(?:\.\d+)?)\s*(B|KB|MB|GB|TB)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// One shared comparer instance is passed to both `ThenBy` and `ThenByDescending`.
    /// </summary>
    private static readonly IComparer<object?> ValueComparer = Comparer<object?>.Create(CompareValues);

    private static int GetEmptyRank(Dictionary<string, JsonElement> row, string field, ColumnDefinition? col)
    {
        // Empty / unparseable sort values always cluster at the bottom (0 = has value, 1 = empty)
        return IsEmptySortValue(row, field, col) ? 1 : 0;
    }

    private static bool IsEmptySortValue(Dictionary<string, JsonElement> row, string field, ColumnDefinition? col)
    {
        if (!TryGetElement(row, field, out var el))
            return true;

        if (el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return true;

        if (el.ValueKind == JsonValueKind.String)
        {
            // A JSON string counts as empty only when blank or a sentinel; the number and date
            // parse checks below apply to non-string elements only, so an unparseable date string
            // still ranks with the values.
            return IsSentinelOrBlank(el.GetString());
        }

        var text = el.ToString();
        if (IsSentinelOrBlank(text))
            return true;

        // A number or date column whose text does not parse counts as empty, so it joins the
        // bottom group instead of sorting as text among parsed values. A JSON number, whole or
        // fractional, always has a sort value.
        if (string.Equals(col?.Type, "number", StringComparison.OrdinalIgnoreCase)
            && el.ValueKind != JsonValueKind.Number
            && !TryParseNumber(text, out _))
            return true;

        if (ShouldParseAsDate(col, field) && !TryParseDate(text, out _))
            return true;

        return false;
    }

    private static object? GetSortValue(Dictionary<string, JsonElement> row, string field, ColumnDefinition? col, string originalField)
    {
        // Cannot normally happen for non-empty rows, since a missing field already ranks them
        // last; null compares lowest within the comparer.
        if (!TryGetElement(row, field, out var el))
            return null;

        if (el.ValueKind == JsonValueKind.True) return 1L;
        if (el.ValueKind == JsonValueKind.False) return 0L;
        if (el.ValueKind == JsonValueKind.Number)
        {
            // Integral JSON numbers stay longs and others become doubles; `CompareValues` can
            // compare the two kinds with each other.
            if (el.TryGetInt64(out var l)) return l;
            if (el.TryGetDouble(out var d)) return d;
        }

        var text = el.ToString() ?? string.Empty;

        // "LitigationHold" is treated as boolean even without a boolean column type, so "Yes"
        // ranks above "No" ascending-reversed and as 1 versus 0.
        if (string.Equals(col?.Type, "boolean", StringComparison.OrdinalIgnoreCase)
            || string.Equals(originalField, "LitigationHold", StringComparison.OrdinalIgnoreCase))
        {
            if (bool.TryParse(text, out var yes))
                return yes ? 1L : 0L;
            if (string.Equals(text, "Yes", StringComparison.OrdinalIgnoreCase)) return 1L;
            if (string.Equals(text, "No", StringComparison.OrdinalIgnoreCase)) return 0L;
        }

        // Only whole integers parse here, so "1.5" or "1,000" in a number column falls through to
        // the later checks or to text.
        if (string.Equals(col?.Type, "number", StringComparison.OrdinalIgnoreCase)
            && TryParseNumber(text, out var num))
            return num;

        if (ShouldParseAsDate(col, originalField)
            && TryParseDate(text, out var dto))
            return dto.UtcTicks;

        if (IsSizeTextField(originalField, col)
            && TryParseSizeTextToBytes(text, out var bytes))
            return bytes;

        return text;
    }

    private static bool ShouldParseAsDate(ColumnDefinition? col, string? field)
    {
        return string.Equals(col?.Type, "date", StringComparison.OrdinalIgnoreCase)
            || (field is not null && (
                DateFields.Contains(field)
                || field.EndsWith("Date", StringComparison.OrdinalIgnoreCase)
                || field.EndsWith("Time", StringComparison.OrdinalIgnoreCase)));
    }

    private static bool IsSizeTextField(string? field, ColumnDefinition? col)
    {
        return field is not null
            && (SizeTextFields.Contains(field)
                || field.EndsWith("Quota", StringComparison.OrdinalIgnoreCase)
                || field.EndsWith("MessageSize", StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryGetElement(Dictionary<string, JsonElement> row, string field, out JsonElement el)
    {
        if (row.TryGetValue(field, out el))
            return true;

        // Case-insensitive fallback after the exact lookup; with keys differing only in case, the
        // first one enumerated wins.
        foreach (var kv in row)
        {
            if (string.Equals(kv.Key, field, StringComparison.OrdinalIgnoreCase))
            {
                el = kv.Value;
                return true;
            }
        }

        el = default;
        return false;
    }

    private static bool IsSentinelOrBlank(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var trimmed = text.Trim();
        return NonSortableSentinels.Contains(trimmed);
    }

    private static bool TryParseNumber(string text, out long value)
    {
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseDate(string text, out DateTimeOffset dto)
    {
        dto = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();

        // Values with '@' are rejected so address-like text in a date-named column is never read
        // as a date.
        if (trimmed.Contains('@', StringComparison.Ordinal))
            return false;

        // Requiring at least 8 characters and a leading digit rejects short numbers and words
        // before the lenient culture parsers can turn them into dates.
        if (trimmed.Length < 8 || !char.IsDigit(trimmed[0]))
            return false;

        var style = DateTimeStyles.AllowLeadingWhite
                    | DateTimeStyles.AllowTrailingWhite
                    | DateTimeStyles.AllowInnerWhite
                    | DateTimeStyles.AssumeLocal;

        // Exact formats are tried in array order, so "03/04/2024 10:00" matches "M/d/yyyy H:mm"
        // and reads as 4 March before the day-first pattern is reached; `AssumeLocal` gives
        // offset-less values the machine's local offset.
        if (DateTimeOffset.TryParseExact(trimmed, DateParseFormats,
                CultureInfo.InvariantCulture, style, out dto))
            return true;

        // Lenient parsing falls back through current, invariant, British and US cultures; the
        // first that succeeds decides day-versus-month order.
        if (DateTimeOffset.TryParse(trimmed, CultureInfo.CurrentCulture, style, out dto))
            return true;

        if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, style, out dto))
            return true;

        if (DateTimeOffset.TryParse(trimmed, CultureInfo.GetCultureInfo("en-GB"), style, out dto))
            return true;

        if (DateTimeOffset.TryParse(trimmed, CultureInfo.GetCultureInfo("en-US"), style, out dto))
            return true;

        return false;
    }

    private static bool TryParseSizeTextToBytes(string? text, out long bytes)
    {
        bytes = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();

        var m = BytesSuffixRegex.Match(trimmed);
        if (m.Success)
            trimmed = m.Groups[1].Value.Trim();

        // "Unlimited" returns false, so quota columns sort it as text instead of as a byte count.
        if (string.Equals(trimmed, "Unlimited", StringComparison.OrdinalIgnoreCase))
            return false;

        trimmed = trimmed.Replace(",", "", StringComparison.Ordinal);

        var tok = SizeTokenRegex.Match(trimmed);
        if (!tok.Success)
            return false;

        if (!double.TryParse(tok.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            return false;

        // A missing unit means bytes, e.g. "2048" gives 2048; "2 KB" gives 2 × 1024 = 2048 as
        // well.
        var unit = tok.Groups[2].Success ? tok.Groups[2].Value.ToUpperInvariant() : "B";
        long mult = unit switch
        {
            "TB" => 1024L * 1024 * 1024 * 1024,
            "GB" => 1024L * 1024 * 1024,
            "MB" => 1024L * 1024,
            "KB" => 1024L,
            _ => 1L,
        };

        // The cast truncates fractional bytes, e.g. "0.5 KB" gives 512 but "1.0001 KB" gives 1024.
        bytes = (long)(n * mult);
        return true;
    }

    private static int CompareValues(object? a, object? b)
    {
        if (a is null && b is null) return 0;
        // Null sorts before any value ascending, and after every value when descending.
        if (a is null) return -1;
        if (b is null) return 1;

        // Same-typed values compare natively; a long against a double compares as doubles.
        if (a is long la && b is long lb) return la.CompareTo(lb);
        if (a is double da && b is double db) return da.CompareTo(db);
        if (a is long or double && b is long or double) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
        if (a is bool ba && b is bool bb) return ba.CompareTo(bb);

        if (a is string sa && b is string sb)
            return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);

        if (a is IComparable ca && a.GetType() == b.GetType())
            return ca.CompareTo(b);

        // Mixed kinds, such as date ticks against an unparsed date string, compare by their text,
        // so ticks compare as digit strings against the raw text.
        return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
