/*
 * Maps the entities to SQLite tables and adds what the conventions don't cover: AppPreference's
 * key, two indexes, and a tick conversion for audit timestamps.
 */
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Infrastructure.Database;

public class ExchangeReportPlusDbContext(DbContextOptions<ExchangeReportPlusDbContext> options) : DbContext(options)
{
    public DbSet<AppPreference> AppPreferences => Set<AppPreference>();
    public DbSet<ExchangeInstance> ExchangeInstances => Set<ExchangeInstance>();
    public DbSet<ReportDefinition> ReportDefinitions => Set<ReportDefinition>();
    public DbSet<ReportExecution> ReportExecutions => Set<ReportExecution>();
    public DbSet<ApplicationAuditLog> ApplicationAuditLogs => Set<ApplicationAuditLog>();
    public DbSet<ApplicationErrorLog> ApplicationErrorLogs => Set<ApplicationErrorLog>();

    /// <summary>
    /// Example of the audit conversion: 10:00 at +02:00 is stored as the ticks of 08:00 UTC and
    /// reads back as 08:00+00:00, so the original offset is not kept.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AppPreference>().HasKey(x => x.Key);
        modelBuilder.Entity<ReportDefinition>().HasIndex(x => x.Code);
        // SQLite cannot compare DateTimeOffset text, so the audit time is stored as UTC ticks.
        modelBuilder.Entity<ApplicationAuditLog>().Property(x => x.Timestamp)
            .HasConversion(v => v.UtcTicks, v => new DateTimeOffset(v, TimeSpan.Zero));
        modelBuilder.Entity<ApplicationErrorLog>().HasIndex(x => x.OccurredUtc);
    }
}
