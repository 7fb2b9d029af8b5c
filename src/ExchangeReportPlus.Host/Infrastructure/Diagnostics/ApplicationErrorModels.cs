namespace ExchangeReportPlus.Infrastructure.Diagnostics;

/// <summary>Where an error was recorded; stored by name.</summary>
public enum ApplicationErrorSource
{
    Logger,
    Unhandled,
    Handled
}

/// <summary>Stored by name.</summary>
public enum ApplicationErrorSeverity
{
    Error,
    Critical
}

public sealed record ApplicationErrorRequestContext(string TraceIdentifier, string? RequestPath, string? RequestMethod, string? UserName);

public sealed record ApplicationErrorLogListItemDto(
    Guid Id, DateTimeOffset OccurredUtc, string? Operation, string Source, string Severity, string Message, string? ExceptionType);

public sealed record ApplicationErrorLogDetailDto(
    Guid Id, DateTimeOffset OccurredUtc, string? Operation, string Source, string Severity, string Category, string Message,
    string? ExceptionType, string? StackTrace, string? InnerException, string? ActivityTraceId, string? RequestPath,
    string? RequestMethod, string? UserName);

/// <summary>
/// Records an exception a page caught, with the operation it broke, in the application error log.
/// </summary>
public interface IHandledExceptionRecorder
{
    Task RecordAsync(string operation, Exception exception, string? context = null, CancellationToken ct = default);
}
