/*
 * Carries one Registry report entry and derives a display label, a slug and a client route from
 * Category and Code. Its defaults keep strings non-null and the JSON fields as empty arrays when
 * the payload omits them.
 */
using System;

namespace ExchangeReportPlus.Host.Services;

/// <summary>Report entry as returned by the Registry.</summary>
public sealed record RegistryReportDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    /// <summary>Sub-group within the category; empty when unused.</summary>
    public string SubCategory { get; init; } = string.Empty;
    public int SortOrder { get; init; }
    public string ParametersJson { get; init; } = "[]";
    public string ColumnsJson { get; init; } = "[]";
    public string VisualizationsJson { get; init; } = "[]";
    public string Version { get; init; } = "1.0.0";
    public int DownloadCount { get; init; }
    public int UniqueClientInstallCount { get; init; }
    public DateTimeOffset? LastClientInstallUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public string ScriptCiphertext { get; init; } = string.Empty;
    public string ScriptHash { get; init; } = string.Empty;
    public string ScriptSignature { get; init; } = string.Empty;
    public bool IsDeprecated { get; init; }

    /// <summary>
    /// Only the exact value "OnPrem" maps to on-premises; any other category, including empty, is
    /// treated as Exchange Online.
    /// </summary>
    public string CategoryLabel => Category == "OnPrem" ? "On-Premises" : "Exchange Online";

    public string CategorySlug => Category == "OnPrem" ? "onprem" : "exo";

    /// <summary>
    /// For Category "OnPrem" and Code "abc" this gives "/reports/onprem/abc".
    /// </summary>
    public string ClientReportUrl => $"/reports/{CategorySlug}/{Code}";
}
