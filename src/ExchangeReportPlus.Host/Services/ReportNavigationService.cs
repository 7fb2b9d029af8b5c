/*
 * Decides which catalog reports the navigation menu shows and keeps the user's favorites, recently
 * viewed reports and search scope in the AppPreferences table. A report stays visible only when an
 * enabled Exchange instance of its kind (on-premises or Exchange Online) exists. LoadAsync puts
 * the visible reports, favorites and recents into a ReportNavigationState. The static
 * SearchReports and GetBrowseGroups then filter that state by scope without reading the database.
 * Toggling a favorite or recording a visit rewrites the stored list and then notifies the menu
 * refresh hub.
 */
using System.Text.Json;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Modules.ReportsCatalog;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Host.Services;

public sealed class ReportNavigationService : IReportNavigationService
{
    private static readonly JsonSerializerOptions _json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sets the order of sub-category groups in the browse view. Labels not in this list sort after
    /// every listed label and are then ordered alphabetically.
    /// </summary>
    private static readonly string[] SubCategoryBrowseOrder =
    [
        "Mailboxes",
        "Groups",
        "Mail Flow",
        "Permissions",
        "Security",
        "Auditing",
        "Compliance",
        "Mail Traffic",
        "Licenses"
    ];

    private ReportsCatalogService _catalog;
    private ExchangeReportPlusDbContext _db;
    private IReportMenuRefreshHub _menuHub;

    /// <summary>
    /// A query shorter than this after trimming returns no results, even if some report would
    /// match.
    /// </summary>
    public const int MinSearchLength = 5;
    public const string ScopeOnPrem = "OnPrem";
    public const string ScopeExchangeOnline = "ExchangeOnline";

    private const int MaxFavorites = 10;
    private const int MaxRecents = 10;
    private const int SearchResultCap = 10;

    public ReportNavigationService(
        ReportsCatalogService catalog,
        ExchangeReportPlusDbContext db,
        IReportMenuRefreshHub menuHub)
    {
        _catalog = catalog;
        _db = db;
        _menuHub = menuHub;
    }

    /// <summary>
    /// The instance checks run first because the catalog list is filtered by them. Favorites and
    /// recents are then looked up in the filtered set, so stored ids of unavailable or deleted
    /// reports drop out of the returned lists without being removed from storage.
    /// </summary>
    public async Task<ReportNavigationState> LoadAsync(CancellationToken ct = default)
    {
        var hasOnPrem = await _db.ExchangeInstances.AnyAsync(
            x => x.IsEnabled && x.Type == ScopeOnPrem,
            ct);
        var hasExo = await _db.ExchangeInstances.AnyAsync(
            x => x.IsEnabled && x.Type == ScopeExchangeOnline,
            ct);

        var navItems = await _catalog.ListNavigationItemsAsync(null, ct);
        var available = FilterByInstanceAvailability(navItems, hasOnPrem, hasExo);
        // ToDictionary throws if the catalog returns two items with the same Id.
        var byId = available.ToDictionary(x => x.Id);

        var favoriteIds = await ReadFavoriteIdsAsync(ct);
        // An over-long stored list is cut to its first ten ids and written back. New favorites are
        // inserted at the front, so these are the ten most recently added.
        if (favoriteIds.Count > MaxFavorites)
        {
            favoriteIds = favoriteIds.Take(MaxFavorites).ToList();
            await SaveFavoriteIdsAsync(favoriteIds, ct);
        }

        var favorites = favoriteIds
            .Select(id => byId.GetValueOrDefault(id))
            .Where(x => x is not null)
            .Cast<ReportNavItemDto>()
            .ToList();

        var recentIds = await ReadRecentIdsAsync(ct);
        var recent = recentIds
            .Select(id => byId.GetValueOrDefault(id))
            .Where(x => x is not null)
            .Cast<ReportNavItemDto>()
            .ToList();

        // The set is built from every stored favorite id, including ones not currently available,
        // so favorite checks match what is stored.
        return new ReportNavigationState(
            available,
            hasOnPrem,
            hasExo,
            favorites,
            recent,
            favoriteIds.ToHashSet());
    }

    public async Task<string> GetSearchScopeAsync(CancellationToken ct = default)
    {
        var hasOnPrem = await _db.ExchangeInstances.AnyAsync(
            x => x.IsEnabled && x.Type == ScopeOnPrem,
            ct);
        var hasExo = await _db.ExchangeInstances.AnyAsync(
            x => x.IsEnabled && x.Type == ScopeExchangeOnline,
            ct);

        // An unrecognised stored value becomes null. It then resolves to OnPrem when both kinds of
        // instance are enabled or neither is.
        var stored = await ReadPreferenceAsync("ReportSearchScope", ct);
        var normalizedStored = NormalizeScopeValue(stored);
        return ResolveEffectiveScope(hasOnPrem, hasExo, normalizedStored);
    }

    public async Task SetSearchScopeAsync(string scope, CancellationToken ct = default)
    {
        // Blank or unrecognised input is saved as OnPrem.
        var normalized = NormalizeScopeValue(scope) ?? ScopeOnPrem;
        await UpsertPreferenceAsync("ReportSearchScope", normalized, ct);
    }

    /// <summary>
    /// Returns the new state: true when the report became a favorite, false when it was removed.
    /// </summary>
    public async Task<bool> ToggleFavoriteAsync(Guid reportId, CancellationToken ct = default)
    {
        var favorites = await ReadFavoriteIdsAsync(ct);
        var isFavorite = favorites.Contains(reportId);

        if (isFavorite)
        {
            favorites.Remove(reportId);
        }
        else
        {
            favorites.Remove(reportId);
            // Newest favorite goes first, so the limit trims the oldest-added entries. For
            // example, with ten favorites, adding an eleventh drops the last one.
            favorites.Insert(0, reportId);
            if (favorites.Count > MaxFavorites)
                favorites = favorites.Take(MaxFavorites).ToList();
        }

        await SaveFavoriteIdsAsync(favorites, ct);
        _menuHub.NotifyReportsChanged();
        return !isFavorite;
    }

    public async Task<bool> IsFavoriteAsync(Guid reportId, CancellationToken ct = default)
    {
        var favorites = await ReadFavoriteIdsAsync(ct);
        return favorites.Contains(reportId);
    }

    /// <summary>
    /// Moves the report to the front with the current UTC time. For example, recents [A, B, C]
    /// become [C, A, B] after visiting C. An eleventh distinct report pushes the oldest one out.
    /// </summary>
    public async Task RecordVisitAsync(Guid reportId, CancellationToken ct = default)
    {
        var entries = await ReadRecentEntriesAsync(ct);
        entries.RemoveAll(x => x.Id == reportId);
        entries.Insert(0, new RecentVisitEntry(reportId, DateTimeOffset.UtcNow));

        if (entries.Count > MaxRecents)
            entries = entries.Take(MaxRecents).ToList();

        await SaveRecentEntriesAsync(entries, ct);
        _menuHub.NotifyReportsChanged();
    }

    /// <summary>
    /// Works only on the preloaded state. For example, " mailbox " trims to seven characters and is
    /// searched, while "mail" returns no items and a total of 0. The result holds at most cap items
    /// together with the full match count.
    /// </summary>
    public static SearchReportsResult SearchReports(
        string query,
        ReportNavigationState state,
        string scope,
        int cap = SearchResultCap)
    {
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < MinSearchLength)
            return new SearchReportsResult(Array.Empty<ReportNavItemDto>(), 0);

        var q = query.Trim();
        var effectiveScope = ResolveEffectiveScope(
            state.HasOnPremInstance,
            state.HasExoInstance,
            NormalizeScopeValue(scope));
        // Any effective scope other than OnPrem is treated as Exchange Online, so that side
        // filters on !IsOnPrem.
        var scopeOnPrem = effectiveScope == ScopeOnPrem;

        var matches = state.AvailableReports
            .Where(r => scopeOnPrem ? r.IsOnPrem : !r.IsOnPrem)
            .Where(r => MatchesQuery(r, q))
            .ToList();

        return new SearchReportsResult(
            matches.Take(cap).ToList(),
            matches.Count);
    }

    /// <summary>
    /// Labels are grouped case-insensitively, so "mail flow" and "Mail Flow" form one group. For
    /// example, groups Security (rank 4), Mailboxes (rank 0) and an unlisted Reports (rank 9) come
    /// out as Mailboxes, Security, Reports. Within each group, reports sort by SortOrder and then
    /// by name.
    /// </summary>
    public static IReadOnlyList<ReportMenuGroupDto> GetBrowseGroups(
        ReportNavigationState state,
        string scope)
    {
        var effectiveScope = ResolveEffectiveScope(
            state.HasOnPremInstance,
            state.HasExoInstance,
            NormalizeScopeValue(scope));
        var scopeOnPrem = effectiveScope == ScopeOnPrem;

        var filtered = state.AvailableReports
            .Where(r => scopeOnPrem ? r.IsOnPrem : !r.IsOnPrem);

        return filtered
            .GroupBy(r => r.SubCategoryLabel, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => GetSubCategoryBrowseOrder(g.Key))
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
                new ReportMenuGroupDto(
                    g.Key,
                    g.OrderBy(r => r.SortOrder)
                        .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList()))
            .ToList();
    }

    /// <summary>
    /// Returns the label's index in the browse order, or the list length (9) for unlisted labels.
    /// </summary>
    private static int GetSubCategoryBrowseOrder(string label)
    {
        for (var i = 0; i < SubCategoryBrowseOrder.Length; i++)
        {
            if (string.Equals(label, SubCategoryBrowseOrder[i], StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return SubCategoryBrowseOrder.Length;
    }

    /// <summary>
    /// When only one kind of instance is enabled, the requested scope is ignored. Otherwise
    /// Exchange Online is chosen only for that exact constant; any other value, including null,
    /// gives OnPrem.
    /// </summary>
    public static string ResolveEffectiveScope(bool hasOnPrem, bool hasExo, string? scope)
    {
        if (hasOnPrem && !hasExo) return ScopeOnPrem;
        if (!hasOnPrem && hasExo) return ScopeExchangeOnline;
        return scope == ScopeExchangeOnline ? ScopeExchangeOnline : ScopeOnPrem;
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so "onprem" normalises to null.
    /// </summary>
    private static string? NormalizeScopeValue(string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) return null;
        var t = scope.Trim();
        return t == ScopeOnPrem || t == ScopeExchangeOnline ? t : null;
    }

    /// <summary>
    /// Case-insensitive substring match on either the report name or its code.
    /// </summary>
    private static bool MatchesQuery(ReportNavItemDto r, string q) =>
        r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
        || r.Code.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps a report only if an enabled instance of its own kind exists.
    /// </summary>
    private static List<ReportNavItemDto> FilterByInstanceAvailability(
        IReadOnlyList<ReportNavItemDto> reports,
        bool hasOnPrem,
        bool hasExo) =>
        reports
            .Where(r => (r.IsOnPrem && hasOnPrem) || (!r.IsOnPrem && hasExo))
            .ToList();

    /// <summary>
    /// A missing, blank or malformed value gives an empty list, so corrupt JSON behaves like no
    /// favorites until the next save overwrites it.
    /// </summary>
    private async Task<List<Guid>> ReadFavoriteIdsAsync(CancellationToken ct)
    {
        var json = await ReadPreferenceAsync("ReportFavorites", ct);
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            return JsonSerializer.Deserialize<List<Guid>>(json, _json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private async Task SaveFavoriteIdsAsync(List<Guid> ids, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(ids, _json);
        await UpsertPreferenceAsync("ReportFavorites", json, ct);
    }

    private async Task<List<Guid>> ReadRecentIdsAsync(CancellationToken ct)
    {
        var entries = await ReadRecentEntriesAsync(ct);
        return entries.Select(x => x.Id).ToList();
    }

    /// <summary>
    /// Same fallback as favorites: unreadable JSON is treated as an empty history.
    /// </summary>
    private async Task<List<RecentVisitEntry>> ReadRecentEntriesAsync(CancellationToken ct)
    {
        var json = await ReadPreferenceAsync("ReportRecentlyViewed", ct);
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            return JsonSerializer.Deserialize<List<RecentVisitEntry>>(json, _json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private async Task SaveRecentEntriesAsync(List<RecentVisitEntry> entries, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(entries, _json);
        await UpsertPreferenceAsync("ReportRecentlyViewed", json, ct);
    }

    /// <summary>
    /// Reads without change tracking, because this value is only returned and never saved.
    /// </summary>
    private async Task<string?> ReadPreferenceAsync(string key, CancellationToken ct)
    {
        var pref = await _db.AppPreferences
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == key, ct);
        return pref?.Value;
    }

    /// <summary>
    /// Uses a tracked query so that changing Value on an existing row is picked up by
    /// SaveChangesAsync. Each call saves immediately as its own unit.
    /// </summary>
    private async Task UpsertPreferenceAsync(string key, string value, CancellationToken ct)
    {
        var pref = await _db.AppPreferences.FirstOrDefaultAsync(x => x.Key == key, ct);
        if (pref is null)
            _db.AppPreferences.Add(new AppPreference { Key = key, Value = value });
        else
            pref.Value = value;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Serialised with the web defaults, so property names are stored in camelCase. Only Id is used
    /// when building the navigation lists.
    /// </summary>
    private sealed record RecentVisitEntry(Guid Id, DateTimeOffset ViewedUtc);
}
