/*
 * Opens a connection to each enabled Exchange instance in the background at startup, all at once,
 * and logs an error instead of failing the host.
 */
using ExchangeReportPlus.Infrastructure.Connectivity;
using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Host.Services;

/// <summary>Connects every enabled Exchange instance when the app starts; a failure never stops the host.</summary>
public sealed class InstanceConnectionHostedService(
    IDbContextFactory<ExchangeReportPlusDbContext> dbFactory,
    IInstanceConnectionManager connections,
    ILogger<InstanceConnectionHostedService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(stoppingToken);
            var ids = await db.ExchangeInstances.Where(x => x.IsEnabled).Select(x => x.Id).ToListAsync(stoppingToken);
            // All connections start together; if any fails, the await throws the first failure
            // once all have finished, and that failure is logged below.
            await Task.WhenAll(ids.Select(id => connections.ConnectAsync(id, stoppingToken)));
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // Errors raised after shutdown has been requested do not pass this filter and are not
            // logged here.
            logger.LogError(ex, "Could not start the Exchange instance connections.");
        }
    }
}
