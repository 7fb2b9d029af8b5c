using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Reports from the registry and their install state on this host. Every database call uses its
/// own context, since the Marketplace page runs the version lookups in parallel.
/// </summary>
public sealed class MarketplaceService(
    IDbContextFactory<ExchangeReportPlusDbContext> dbFactory,
    RegistryConnectionStore connection,
    MarketplaceRegistryClient registry,
    ClientInstallationService installation,
    AuditLogService audit,
    FilterPresetService presets,
    IReportMenuRefreshHub menuHub,
    IConfiguration configuration)
{
    private bool? _productIsConfigured;

    /// <summary>
    /// True when this installation has its registry OAuth client (database override or configuration).
    /// Read locally, so it is right before the registry is ever reached.
    /// </summary>
    public bool ProductIsConfigured => _productIsConfigured ??= ReadProductIsConfigured();

    /// <summary>True when no report is installed on this host (set by EnsureActiveCatalogAsync).</summary>
    public bool NeedsReportInstall { get; private set; }

    public Task<string> GetEffectiveRegistryUrlAsync(CancellationToken ct = default) =>
        connection.GetEffectiveRegistryBaseAsync(ct);

    public async Task<List<RegistryReportDto>> FetchAvailableAsync(CancellationToken ct = default) =>
        await registry.ListReportsAsync(await GetConnectionAsync(ct), ct);

    public async Task<Dictionary<string, (DateTimeOffset FirstInstall, DateTimeOffset LastUpdate)>> GetInstalledTimestampsByCodeAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var rows = await db.ReportDefinitions.AsNoTracking()
            .Where(r => r.HostMarketplaceRemovedUtc == null)
            .Select(r => new { r.Code, r.CreatedUtc, r.UpdatedUtc })
            .ToListAsync(ct);
        return rows.ToDictionary(r => r.Code, r => (r.CreatedUtc, r.UpdatedUtc));
    }

    public async Task<string?> GetInstalledVersionAsync(string code, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.ReportDefinitions.AsNoTracking()
            .Where(r => r.Code == code && r.HostMarketplaceRemovedUtc == null)
            .Select(r => r.Version)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Installs or updates the report by code; the registry records this installation's install.</summary>
    public async Task InstallAsync(RegistryReportDto report, CancellationToken ct = default)
    {
        var package = await registry.InstallAsync(
            await GetConnectionAsync(ct), report.Id, await installation.GetOrCreateAsync(ct), ct);

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.ReportDefinitions.FirstOrDefaultAsync(r => r.Code == package.Code, ct);
        var isUpdate = row is { HostMarketplaceRemovedUtc: null };
        var now = DateTimeOffset.UtcNow;
        if (row is null)
            db.ReportDefinitions.Add(row = new ReportDefinition { Id = package.Id, Code = package.Code });
        if (!isUpdate)
            row.CreatedUtc = now;
        row.Name = package.Name;
        row.Description = package.Description;
        row.Category = package.Category;
        row.SubCategory = package.SubCategory;
        row.SortOrder = package.SortOrder;
        row.ParametersJson = package.ParametersJson;
        row.ColumnsJson = package.ColumnsJson;
        row.VisualizationsJson = package.VisualizationsJson;
        row.Version = package.Version;
        row.ScriptCiphertext = package.ScriptCiphertext;
        row.ScriptSignature = package.ScriptSignature;
        row.ScriptHash = package.ScriptHash;
        row.IsDeprecated = package.IsDeprecated;
        row.HostMarketplaceRemovedUtc = null;
        row.UpdatedUtc = now;
        await db.SaveChangesAsync(ct);

        await audit.AppendAsync(isUpdate ? AuditAction.ReportUpdated : AuditAction.ReportInstalled, AuditStatus.Success,
            package.Name, $"{(isUpdate ? "Updated" : "Installed")} report '{package.Code}' v{package.Version} from the registry.", ct: ct);
        menuHub.NotifyReportsChanged();
    }

    /// <summary>Removes the report from this host but keeps its row, so past runs still list it as [Uninstalled].</summary>
    public async Task UninstallAsync(RegistryReportDto report, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.ReportDefinitions.FirstOrDefaultAsync(r => r.Code == report.Code && r.HostMarketplaceRemovedUtc == null, ct)
            ?? throw new InvalidOperationException($"Report '{report.Code}' is not installed on this host.");
        row.HostMarketplaceRemovedUtc = row.UpdatedUtc = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);

        // Presets of the report's page are keyed by its path.
        presets.RemoveAllWherePageKeyStartsWith(report.ClientReportUrl);
        await audit.AppendAsync(AuditAction.ReportUninstalled, AuditStatus.Success,
            row.Name, $"Uninstalled report '{row.Code}' v{row.Version} from this host.", ct: ct);
        menuHub.NotifyReportsChanged();
    }

    /// <summary>Re-reads the local catalogue state (configured client, installed reports).</summary>
    public async Task EnsureActiveCatalogAsync(CancellationToken ct = default)
    {
        _productIsConfigured = ReadProductIsConfigured();
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        NeedsReportInstall = !await db.ReportDefinitions.AnyAsync(r => r.HostMarketplaceRemovedUtc == null, ct);
    }

    private async Task<RegistryConnection> GetConnectionAsync(CancellationToken ct) => new(
        await connection.GetEffectiveRegistryBaseAsync(ct),
        await connection.GetConfiguredClientIdAsync(ct),
        await connection.GetConfiguredClientSecretAsync(ct));

    /// <summary>The same override-then-configuration rule as RegistryConnectionStore, read synchronously.</summary>
    private bool ReadProductIsConfigured()
    {
        using var db = dbFactory.CreateDbContext();
        bool Has(string overrideKey, string configKey) =>
            !string.IsNullOrWhiteSpace(db.AppPreferences.AsNoTracking()
                .Where(p => p.Key == overrideKey).Select(p => p.Value).FirstOrDefault())
            || !string.IsNullOrWhiteSpace(configuration[configKey]);
        return Has("RegistryClientIdOverride", "MarketplaceSettings:ClientId")
            && Has("RegistryClientSecretOverride", "MarketplaceSettings:ClientSecret");
    }
}
