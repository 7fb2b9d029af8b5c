/*
 * Resolves the marketplace registry address and client credentials by preferring an admin override
 * row in the AppPreferences table and otherwise reading configuration. It also stores those
 * overrides as three rows saved in one call. Reads use untracked queries, while saving loads
 * tracked rows so that edits to existing entries are written.
 */
using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Effective Registry URL and marketplace OAuth client.
/// Admin overrides are stored in <c>AppPreferences</c> (database).
/// </summary>
public sealed class RegistryConnectionStore
{
    private readonly ExchangeReportPlusDbContext _db;
    private readonly IConfiguration _configuration;

    public RegistryConnectionStore(
        ExchangeReportPlusDbContext db,
        IConfiguration configuration)
    {
        _db = db;
        _configuration = configuration;
    }

    public async Task<string> GetEffectiveRegistryBaseAsync(CancellationToken ct = default)
    {
        var row = await _db.AppPreferences.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == "RegistryUrlOverride", ct);
        // A whitespace-only override counts as unset; a set value is trimmed and loses its
        // trailing slashes, so "host/" becomes "host" and callers can append paths.
        if (!string.IsNullOrWhiteSpace(row?.Value))
            return row.Value.Trim().TrimEnd('/');

        var fromConfig = _configuration["MarketplaceSettings:RegistryUrl"]?.Trim();
        // With no configured value the local default address is used; slash trimming applies to
        // both sources.
        return (fromConfig ?? "http://localhost:5237").TrimEnd('/');
    }

    public async Task<string?> GetConfiguredClientIdAsync(CancellationToken ct = default)
    {
        var row = await _db.AppPreferences.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == "RegistryClientIdOverride", ct);
        var fromDb = row?.Value?.Trim();
        // An override of "  " trims to empty and so falls back to configuration, which may itself
        // be null.
        return string.IsNullOrEmpty(fromDb)
            ? _configuration["MarketplaceSettings:ClientId"]?.Trim()
            : fromDb;
    }

    public async Task<string?> GetConfiguredClientSecretAsync(CancellationToken ct = default)
    {
        var row = await _db.AppPreferences.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == "RegistryClientSecretOverride", ct);
        var fromDb = row?.Value?.Trim();
        return string.IsNullOrEmpty(fromDb)
            ? _configuration["MarketplaceSettings:ClientSecret"]?.Trim()
            : fromDb;
    }

    public async Task SaveOverridesAsync(
        string registryUrl,
        string clientId,
        string clientSecret,
        CancellationToken ct = default)
    {
        // Inserts or updates one key through the tracked context; nothing reaches the database
        // until SaveChangesAsync below.
        async Task Set(string key, string? value)
        {
            var row = await _db.AppPreferences.FirstOrDefaultAsync(x => x.Key == key, ct);
            if (row is null)
            {
                _db.AppPreferences.Add(new AppPreference { Key = key, Value = value });
            }
            else
            {
                row.Value = value;
            }
        }

        // Empty inputs are stored as empty strings, which the getters treat as unset, so saving
        // blanks makes the configuration values apply again.
        await Set("RegistryUrlOverride", registryUrl.Trim());
        await Set("RegistryClientIdOverride", clientId.Trim());
        await Set("RegistryClientSecretOverride", clientSecret.Trim());
        await _db.SaveChangesAsync(ct);
    }
}
