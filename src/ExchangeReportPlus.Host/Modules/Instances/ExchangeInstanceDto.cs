/*
 * Wraps an instance row for display and decodes its ConfigJson on demand into on-premises or
 * Exchange Online settings, chosen by Type.
 */
using ExchangeReportPlus.Infrastructure.Database;

namespace ExchangeReportPlus.Modules.Instances;

/// <summary>An instance row for the page; secrets stay encrypted in ConfigJson.</summary>
public sealed record ExchangeInstanceDto(Guid Id, string Name, string Type, bool IsEnabled, bool IsDefault,
    DateTimeOffset UpdatedUtc, string ConfigJson)
{
    /// <summary>
    /// Any Type other than "OnPrem" is read as Exchange Online. Every access to these properties
    /// parses ConfigJson again.
    /// </summary>
    public string DisplayEndpoint => Type == "OnPrem" ? AsOnPrem().GetRemotePowerShellComputerName() : AsExchangeOnline().TenantName;

    public string DisplayIdentity => Type == "OnPrem" ? AsOnPrem().Username : AsExchangeOnline().ClientId;

    public OnPremConfig AsOnPrem() => InstanceConfigJson.Read<OnPremConfig>(ConfigJson);

    public ExchangeOnlineConfig AsExchangeOnline() => InstanceConfigJson.Read<ExchangeOnlineConfig>(ConfigJson);

    internal static ExchangeInstanceDto From(ExchangeInstance e) =>
        new(e.Id, e.Name, e.Type, e.IsEnabled, e.IsDefault, e.UpdatedUtc, e.ConfigJson);
}
