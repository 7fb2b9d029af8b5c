namespace ExchangeReportPlus.Infrastructure.Connectivity;

public static class OnPremExchangeConnectivityProbe
{
    /// <summary>Accepts an IP address or a DNS name (host only: no scheme, port, path or spaces).</summary>
    public static bool TryValidateHostIdentifier(string value, out string host, out string? error)
    {
        host = value.Trim().TrimEnd('.');
        if (host.Length is > 0 and <= 253 && Uri.CheckHostName(host) != UriHostNameType.Unknown)
        {
            error = null;
            return true;
        }
        error = $"\"{value.Trim()}\" is not a valid IP address or FQDN. Enter the host name only, without http:// or a path.";
        return false;
    }
}
