/*
 * Data objects the reports catalog hands to pages: a report definition, a menu entry and a group
 * of menu entries. The definition keeps its parameter and column lists as JSON strings until they
 * are requested. Report URLs are built in one place from the category and the code.
 */
using System.Text.Json;
using ExchangeReportPlus.Infrastructure.Database;

namespace ExchangeReportPlus.Modules.ReportsCatalog;

public sealed class ReportDefinitionDto
{
    /// <summary>
    /// The web defaults match camelCase property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>"OnPrem" or "ExchangeOnline".</summary>
    public string Category { get; init; } = "OnPrem";
    public string SubCategory { get; init; } = string.Empty;
    public string ParametersJson { get; init; } = "[]";
    public string ColumnsJson { get; init; } = "[]";
    /// <summary>False when no sealed script was installed: the report runs on sample rows.</summary>
    public bool HasScript { get; init; }
    /// <summary>
    /// Any category other than "OnPrem" yields an /exo URL. For example, Category "ExchangeOnline"
    /// with Code "mailbox-size" gives /reports/exo/mailbox-size.
    /// </summary>
    public string ReportUrl => ReportNavItemDto.UrlFor(Category == "OnPrem", Code);

    public List<ParameterDefinition> GetParameters() => ReadList<ParameterDefinition>(ParametersJson);
    public List<ColumnDefinition> GetColumns() => ReadList<ColumnDefinition>(ColumnsJson);

    /// <summary>Bad stored JSON reads as an empty list.</summary>
    private static List<T> ReadList<T>(string json)
    {
        // Malformed JSON and a literal null both give an empty list, so callers never receive
        // null.
        try { return JsonSerializer.Deserialize<List<T>>(json, Json) ?? []; }
        catch { return []; }
    }

    /// <summary>
    /// HasScript is true for any non-empty ciphertext; the ciphertext itself is not copied into the
    /// DTO.
    /// </summary>
    internal static ReportDefinitionDto From(ReportDefinition r) => new()
    {
        Id = r.Id,
        Code = r.Code,
        Name = r.Name,
        Description = r.Description,
        Category = r.Category,
        SubCategory = r.SubCategory,
        ParametersJson = r.ParametersJson,
        ColumnsJson = r.ColumnsJson,
        HasScript = !string.IsNullOrEmpty(r.ScriptCiphertext),
    };
}

public sealed class ReportNavItemDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool IsOnPrem { get; init; }
    public string SubCategoryLabel { get; init; } = string.Empty;
    public int SortOrder { get; init; }
    public string Url => UrlFor(IsOnPrem, Code);

    /// <summary>
    /// The code is inserted into the path as it is, without URL encoding.
    /// </summary>
    internal static string UrlFor(bool isOnPrem, string code) => $"/reports/{(isOnPrem ? "onprem" : "exo")}/{code}";
}

public sealed record ReportMenuGroupDto(string SubCategory, IReadOnlyList<ReportNavItemDto> Reports);
