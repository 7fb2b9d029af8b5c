/*
 * Stores the date display format in the AppPreferences row keyed "DateDisplayFormat" and formats
 * dates with it. InitializeAsync and SetDateFormatAsync copy the format into the per-instance
 * _format field. Until one of them runs, formatting uses DefaultDateFormat. FormatDateTime
 * converts values to local time before formatting, and FormatMaybeIso applies the same formatting
 * to strings that parse as dates.
 */
using System.Globalization;
using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Host.Services;

/// <summary>One selectable entry in the date format dropdown.</summary>
public sealed record DateFormatOption(string Value, string Label, bool IncludesTime);

public sealed class UserPreferencesService(ExchangeReportPlusDbContext db) : IUserPreferencesService
{
    public const string DefaultDateFormat = "dd/MMM/yyyy";

    /// <summary>
    /// Value is a .NET custom format string. ResolveIncludesTime looks formats up here, so a stored
    /// format missing from this list reports no time part.
    /// </summary>
    public static readonly DateFormatOption[] DateFormats =
    [
        new("dd/MMM/yyyy",      "dd/MMM/yyyy (e.g. 09/May/2026)",     false),
        new("yyyy-MM-dd",       "yyyy-MM-dd (e.g. 2026-05-09)",      false),
        new("MM/dd/yyyy",       "MM/dd/yyyy (e.g. 05/09/2026)",      false),
        new("dd/MM/yyyy",       "dd/MM/yyyy (e.g. 09/05/2026)",      false),
        new("ddd, dd MMM yyyy", "ddd, dd MMM yyyy (e.g. Fri, 09 May 2026)", false),
        new("dd/MMM/yyyy HH:mm", "dd/MMM/yyyy HH:mm (e.g. 09/May/2026 14:30)", true),
    ];

    private string _format = DefaultDateFormat;

    public bool FormatIncludesTime => ResolveIncludesTime(_format);

    public async Task InitializeAsync(CancellationToken ct = default)
        => _format = await GetDateFormatAsync(ct);

    public async Task<string> GetDateFormatAsync(CancellationToken ct = default)
    {
        var row = await db.AppPreferences
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == "DateDisplayFormat", ct);
        // A missing row or a blank value gives the default; stored values are returned trimmed.
        return string.IsNullOrWhiteSpace(row?.Value) ? DefaultDateFormat : row.Value.Trim();
    }

    public async Task SetDateFormatAsync(string format, CancellationToken ct = default)
    {
        var value = string.IsNullOrWhiteSpace(format) ? DefaultDateFormat : format.Trim();
        var row = await db.AppPreferences.FirstOrDefaultAsync(x => x.Key == "DateDisplayFormat", ct);
        if (row is null)
            db.AppPreferences.Add(new AppPreference { Key = "DateDisplayFormat", Value = value });
        else
            row.Value = value;
        await db.SaveChangesAsync(ct);
        // _format changes only after the save succeeds. If SaveChangesAsync throws, the instance
        // keeps its previous format.
        _format = value;
    }

    public string FormatDate(DateTimeOffset? value) => FormatDateTime(value);

    public string FormatDateTime(DateTimeOffset? value)
    {
        if (!value.HasValue) return string.Empty;
        // A stored format that ToString rejects with a FormatException falls back to
        // DefaultDateFormat instead of throwing.
        try
        {
            return value.Value.ToLocalTime().ToString(_format);
        }
        catch
        {
            return value.Value.ToLocalTime().ToString(DefaultDateFormat);
        }
    }

    public string FormatMaybeIso(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw ?? string.Empty;
        var trimmed = raw.Trim();
        // Strings containing '@' are passed through untouched, even if they start with digits.
        if (trimmed.Contains('@', StringComparison.Ordinal)) return trimmed;
        // The shortest accepted candidate is 10 characters, the length of a yyyy-MM-dd value.
        // Shorter strings, or ones not starting with a digit, are returned as-is.
        if (trimmed.Length < 10 || !char.IsDigit(trimmed[0])) return trimmed;

        // RoundtripKind keeps the offset written in an ISO string. Strings that fail to parse are
        // returned trimmed rather than formatted.
        if (!DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var dto))
            return trimmed;

        return FormatDateTime(dto);
    }

    private static bool ResolveIncludesTime(string format)
    {
        foreach (var opt in DateFormats)
            if (opt.Value == format) return opt.IncludesTime;
        return false;
    }
}
