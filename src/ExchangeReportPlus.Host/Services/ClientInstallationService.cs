using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Provides a stable, deployment-level installation identifier.
/// Generated once on first call and persisted in app_preferences.
/// Safe against concurrent first-callers via a semaphore.
/// </summary>
public sealed class ClientInstallationService
{
    private readonly IDbContextFactory<ExchangeReportPlusDbContext> _dbFactory;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _cached;

    public ClientInstallationService(
        IDbContextFactory<ExchangeReportPlusDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns the persisted installation ID, creating and saving one on first call.
    /// </summary>
    public async Task<string> GetOrCreateAsync(CancellationToken ct = default)
    {
        // Fast path without the lock. Once set, the id never changes for the life of this
        // instance.
        if (_cached is not null)
            return _cached;

        await _gate.WaitAsync(ct);
        try
        {
            // Re-check after acquiring lock (another thread may have won)
            if (_cached is not null)
                return _cached;

            // A fresh context from the factory lets this service outlive any scoped context.
            await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            var pref = await db.AppPreferences.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Key == "ClientInstallationId", ct).ConfigureAwait(false);
            // An existing row wins, so the id stays stable across restarts.
            if (pref is not null)
            {
                _cached = pref.Value;
                return _cached;
            }

            // The N format gives 32 hex digits with no hyphens.
            var id = Guid.NewGuid().ToString("N");
            db.AppPreferences.Add(new AppPreference { Key = "ClientInstallationId", Value = id });
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            _cached = id;
            return _cached;
        }
        finally
        {
            // The release happens in finally, so a cancelled or failed lookup does not leave later
            // callers blocked.
            _gate.Release();
        }
    }
}
