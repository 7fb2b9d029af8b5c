/*
 * Enum of three logo variants; Default comes first, so its implicit value is zero.
 */
namespace ExchangeReportPlus.Host;

public enum BrandLogoVariant
{
    Default,
    Header,
    Login
}
