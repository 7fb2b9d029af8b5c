namespace ExchangeReportPlus.Shared.Licensing;

/// <summary>
/// Licence and activation status codes and their display text. Settings styles the activation
/// codes "Actived", "Blocked", "KeyExpired", "NotActivated" and "Demo".
/// </summary>
public static class LicenseDisplayResolver
{
    public static string ResolveLicenseStatus(bool isValid, bool isExpired, bool isDemo, bool isLicenseKey) =>
        isDemo ? (isExpired ? "DemoExpired" : "Demo")
        : !isLicenseKey ? "Unlicensed"
        : isExpired ? "Expired"
        : isValid ? "Licensed" : "Invalid";

    /// <summary>An empty code hides the activation row; a valid licence always keeps it.</summary>
    public static string ResolveActivationStatus(
        bool isValid, bool isDemo, bool isExpired, bool failurePreservedDisplay, bool preserveDisplay)
    {
        if (isValid)
            return isDemo ? "Demo" : "Actived";
        if (!preserveDisplay && !failurePreservedDisplay)
            return string.Empty;
        return isExpired && !isDemo ? "KeyExpired" : "NotActivated";
    }

    /// <summary>No label (no expiry row) for a perpetual licence.</summary>
    public static string? ResolveExpiryFieldLabel(string activationMode, bool isDemo) =>
        isDemo || activationMode is not ("" or "Perpetual") ? "Expires on" : null;

    /// <summary>True when the licence service's error says the key is blocked or revoked.</summary>
    public static bool IsBlocked(string? errorReason) =>
        errorReason is not null
        && (errorReason.Contains("blocked", StringComparison.OrdinalIgnoreCase)
            || errorReason.Contains("revoked", StringComparison.OrdinalIgnoreCase));

    public static string? ToLicenseStatusDisplay(string status) => status switch
    {
        "" => null,
        "DemoExpired" => "Demo expired",
        "Unlicensed" => "Not licensed",
        _ => status,
    };

    public static string? ToActivationStatusDisplay(string status) => status switch
    {
        "" => null,
        "Actived" => "Activated",
        "KeyExpired" => "Key expired",
        "NotActivated" => "Not activated",
        _ => status,
    };
}
