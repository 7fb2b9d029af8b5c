/*
 * Async initialisation plus get and set of a date format string, alongside synchronous formatting
 * helpers that accept null inputs and a FormatIncludesTime flag.
 */
using System.Threading;
using System.Threading.Tasks;
using System;

namespace ExchangeReportPlus.Host.Services;

public interface IUserPreferencesService
{
    Task InitializeAsync(CancellationToken ct = default);
    Task<string> GetDateFormatAsync(CancellationToken ct = default);
    Task SetDateFormatAsync(string format, CancellationToken ct = default);
    bool FormatIncludesTime { get; }
    string FormatDate(DateTimeOffset? value);
    string FormatDateTime(DateTimeOffset? value);
    string FormatMaybeIso(string? raw);
}
