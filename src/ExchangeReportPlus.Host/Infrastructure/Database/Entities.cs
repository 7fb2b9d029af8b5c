/*
 * Entity Framework classes for the six tables of ExchangeReportPlusDbContext. Structured parts are
 * kept as JSON text, such as ConfigJson, ParametersJson, ColumnsJson and ResultJson. Kinds and
 * states are plain strings rather than enums, so the model does not enforce the listed values.
 */
namespace ExchangeReportPlus.Infrastructure.Database;

/// <summary>
/// Keyed by Key; the context declares that key because the class has no Id property for the naming
/// convention to find.
/// </summary>
public class AppPreference
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// A configured Exchange connection; InstanceConnectionManager loads it by Id before signing in.
/// </summary>
public class ExchangeInstance
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>"OnPrem" or "ExchangeOnline".</summary>
    public string Type { get; set; } = "OnPrem";
    /// <summary>OnPremConfig or ExchangeOnlineConfig as camelCase JSON.</summary>
    public string ConfigJson { get; set; } = "{}";
    /// <summary>
    /// InstanceConnectionManager leaves a disabled instance Disconnected instead of signing it in.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public bool IsDefault { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

public class ReportDefinition
{
    public Guid Id { get; set; }
    /// <summary>
    /// Indexed by the context, but not declared unique.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>"OnPrem" or "ExchangeOnline".</summary>
    public string Category { get; set; } = "OnPrem";
    public string SubCategory { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    /// <summary>
    /// Holds a JSON array of ParameterDefinition; ColumnsJson likewise holds ColumnDefinition
    /// entries.
    /// </summary>
    public string ParametersJson { get; set; } = "[]";
    public string ColumnsJson { get; set; } = "[]";
    public string VisualizationsJson { get; set; } = "[]";
    public string Version { get; set; } = "1.0.0";
    public bool IsPublished { get; set; }
    public int DownloadCount { get; set; }
    public string ScriptCiphertext { get; set; } = string.Empty;
    public string ScriptSignature { get; set; } = string.Empty;
    public string ScriptHash { get; set; } = string.Empty;
    public DateTimeOffset? LastPublishedUtc { get; set; }
    public bool IsDeprecated { get; set; }
    public DateTimeOffset? HostMarketplaceRemovedUtc { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>
/// One run of a report against an instance. The report and instance are referenced by id only, with
/// their names copied as text beside the ids; no navigation property links them.
/// </summary>
public class ReportExecution
{
    public Guid Id { get; set; }
    public Guid ReportDefinitionId { get; set; }
    public Guid ExchangeInstanceId { get; set; }
    public string ReportName { get; set; } = string.Empty;
    public string InstanceName { get; set; } = string.Empty;
    public string ParametersJson { get; set; } = "{}";
    /// <summary>"Running", "Completed" or "Failed".</summary>
    public string Status { get; set; } = "Running";
    public string? ErrorMessage { get; set; }
    public string ResultJson { get; set; } = "[]";
    public int RowCount { get; set; }
    public long DurationMs { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public bool IsSaved { get; set; }
    public string SavedLabel { get; set; } = string.Empty;
    public string TimingJson { get; set; } = string.Empty;
}

public class ApplicationAuditLog
{
    public Guid Id { get; set; }
    /// <summary>
    /// Stored as UTC ticks by the context's value conversion.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Resource { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string? InstanceName { get; set; }
    public long DurationMs { get; set; }
}

/// <summary>
/// Written by ApplicationErrorLogService. Source and Severity hold enum names, and ActivityTraceId
/// matches the Error page's request id.
/// </summary>
public class ApplicationErrorLog
{
    public Guid Id { get; set; }
    /// <summary>
    /// Indexed, though paging still sorts it in memory.
    /// </summary>
    public DateTimeOffset OccurredUtc { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string? Operation { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ExceptionType { get; set; }
    public string? StackTrace { get; set; }
    public string? InnerException { get; set; }
    public string? ActivityTraceId { get; set; }
    public string? RequestPath { get; set; }
    public string? RequestMethod { get; set; }
    public string? UserName { get; set; }
}
