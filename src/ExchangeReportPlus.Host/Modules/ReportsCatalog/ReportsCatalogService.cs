/*
 * Reads report definitions and instances from an injected context without change tracking. Every
 * report lookup and the menu start from one filtered query that hides rows marked as removed. As a
 * result, an uninstalled report is missing from the menu, and a lookup by code or id returns null
 * for it. The menu projection runs in the database and gives a blank subcategory the label
 * "Other".
 */
using ExchangeReportPlus.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Modules.ReportsCatalog;

/// <summary>
/// Reports installed on this host. A report uninstalled from the Marketplace
/// (HostMarketplaceRemovedUtc set) is neither listed nor opened.
/// </summary>
public sealed class ReportsCatalogService(ExchangeReportPlusDbContext db)
{
    /// <summary>
    /// This is a property, so each use builds a new query over the same context.
    /// </summary>
    private IQueryable<ReportDefinition> Installed =>
        db.ReportDefinitions.AsNoTracking().Where(r => r.HostMarketplaceRemovedUtc == null);

    public async Task<ReportDefinitionDto?> GetByCodeAsync(string category, string code, CancellationToken ct = default)
    {
        // Both the category and the code must match; no installed match gives null.
        var row = await Installed.FirstOrDefaultAsync(r => r.Category == category && r.Code == code, ct);
        return row is null ? null : ReportDefinitionDto.From(row);
    }

    public async Task<ReportDefinitionDto?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        // A removed report is not found by id either, so a saved link to it reads as missing.
        var row = await Installed.FirstOrDefaultAsync(r => r.Id == id, ct);
        return row is null ? null : ReportDefinitionDto.From(row);
    }

    /// <summary>Enabled instances of the category's type, the default first.</summary>
    public async Task<IReadOnlyList<ExchangeInstance>> ListInstancesForCategoryAsync(string category, CancellationToken ct = default) =>
        await db.ExchangeInstances.AsNoTracking()
            .Where(x => x.IsEnabled && x.Type == category)
            .OrderByDescending(x => x.IsDefault).ThenBy(x => x.Name)
            .ToListAsync(ct);

    /// <summary>Menu entries of one category, or of all when <paramref name="category"/> is null.</summary>
    public async Task<IReadOnlyList<ReportNavItemDto>> ListNavigationItemsAsync(string? category, CancellationToken ct = default) =>
        await Installed
            .Where(r => category == null || r.Category == category)
            .OrderBy(r => r.SortOrder).ThenBy(r => r.Name)
            .Select(r => new ReportNavItemDto
            {
                Id = r.Id,
                Code = r.Code,
                Name = r.Name,
                Description = r.Description,
                IsOnPrem = r.Category == "OnPrem",
                SubCategoryLabel = r.SubCategory == "" ? "Other" : r.SubCategory,
                SortOrder = r.SortOrder,
            })
            .ToListAsync(ct);
}
