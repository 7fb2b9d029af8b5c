/*
 * Defines an action enum and a status enum with no explicit values, so numbering follows
 * declaration order and ReportRun and Success are zero.
 */
namespace ExchangeReportPlus.Host.Services;

public enum AuditAction
{
    ReportRun,
    InstanceAdded,
    InstanceDeleted,
    InstanceUpdated,
    InstanceTested,
    Login,
    Logout,
    FilterSaved,
    ReportInstalled,
    ReportUpdated,
    HistoryOpened,
    SettingsUpdated,
    ReportExported,
    ReportUninstalled
}

public enum AuditStatus
{
    Success,
    Failed,
    Warning
}
