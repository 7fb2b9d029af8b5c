namespace ExchangeReportPlus.Host.Services;

public sealed record FilterPreset(
    Guid Id,
    string PageKey,
    string Name,
    Dictionary<string, string> Values);

/// <summary>
/// In-memory store for saved filter presets.
/// </summary>
public sealed class FilterPresetService
{
    /// <summary>
    /// Plain list with no locking, so concurrent callers on a shared instance can interleave Save,
    /// Delete and reads.
    /// </summary>
    private readonly List<FilterPreset> _presets = new();

    /// <summary>
    /// Returns a copied list, so callers may hold or enumerate it while the store changes.
    /// </summary>
    public IReadOnlyList<FilterPreset> GetByPage(string pageKey) =>
        _presets.Where(p => p.PageKey == pageKey).ToList();

    /// <summary>
    /// Removes all presets whose PageKey starts with <paramref name="prefix"/>.
    /// </summary>
    public void RemoveAllWherePageKeyStartsWith(string prefix)
    {
        // Without this guard an empty prefix would match and remove every preset.
        if (string.IsNullOrEmpty(prefix)) return;
        _presets.RemoveAll(p => p.PageKey.StartsWith(prefix, StringComparison.Ordinal));
    }

    public void Save(string pageKey, string name, Dictionary<string, string> values)
    {
        // Replace if same name already exists for this page
        _presets.RemoveAll(p => p.PageKey == pageKey && p.Name == name);
        // A saved preset always gets a new Id, so an Id held from before a same-name save no
        // longer matches.
        _presets.Add(new FilterPreset(Guid.NewGuid(), pageKey, name, values));
    }

    public void Delete(Guid id) => _presets.RemoveAll(p => p.Id == id);
}
