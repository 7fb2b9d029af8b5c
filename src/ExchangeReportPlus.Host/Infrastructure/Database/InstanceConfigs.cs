/*
 * Typed shapes for ExchangeInstance.ConfigJson, picked by the instance's Type. Also holds the
 * helper that reads and writes them with web defaults, which means camelCase names and
 * case-insensitive reads.
 */
using System.Text.Json;

namespace ExchangeReportPlus.Infrastructure.Database;

/// <summary>ExchangeInstance.ConfigJson of an "OnPrem" instance.</summary>
public class OnPremConfig
{
    public string RemotePowerShellHost { get; set; } = string.Empty;
    public string DomainController { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Data-protected text from ExchangeSessionFactory.Protect; an empty value is treated as no
    /// password.
    /// </summary>
    public string EncryptedPassword { get; set; } = string.Empty;
    public bool UseSecureConnection { get; set; }
    public string? RootOu { get; set; }

    /// <summary>The host the remote Exchange session connects to: RemotePowerShellHost, else the domain controller's host.</summary>
    public string GetRemotePowerShellComputerName()
    {
        var value = string.IsNullOrWhiteSpace(RemotePowerShellHost) ? DomainController : RemotePowerShellHost;
        value = value.Trim();
        var scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) value = value[(scheme + 3)..];
        var slash = value.IndexOf('/');
        if (slash >= 0) value = value[..slash];
        return value.TrimEnd('.');
    }
}

/// <summary>ExchangeInstance.ConfigJson of an "ExchangeOnline" instance.</summary>
public class ExchangeOnlineConfig
{
    public string TenantName { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string CertificatePath { get; set; } = string.Empty;
    public string EncryptedCertPassword { get; set; } = string.Empty;
}

/// <summary>Reads and writes ExchangeInstance.ConfigJson (camelCase, as the seed writes it).</summary>
public static class InstanceConfigJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns a new T when the JSON is the literal null; malformed JSON throws a JsonException.
    /// </summary>
    public static T Read<T>(string json) where T : new() => JsonSerializer.Deserialize<T>(json, Options) ?? new T();

    public static string Write<T>(T config) => JsonSerializer.Serialize(config, Options);
}
