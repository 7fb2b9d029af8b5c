using System.Security.Cryptography;
using System.Text;

namespace ExchangeReportPlus.Shared.Licensing;

/// <summary>
/// Seals the demo usage list stored in AppPreferences["InstallMeta"] with an HMAC keyed to this
/// machine, so an edited value fails to open (the gate then counts the free tier as used).
/// </summary>
public static class InstallMetaProtector
{
    private static readonly byte[] Key = SHA256.HashData(
        Encoding.UTF8.GetBytes("ReportEx.InstallMeta:" + Environment.MachineName));

    public static string Protect(string json)
    {
        var data = Encoding.UTF8.GetBytes(json);
        return Convert.ToBase64String(data) + "." + Convert.ToBase64String(HMACSHA256.HashData(Key, data));
    }

    /// <summary>Throws when the text was not made by <see cref="Protect"/> on this machine.</summary>
    public static string Unprotect(string protectedText)
    {
        var parts = protectedText.Split('.');
        if (parts.Length != 2)
            throw new CryptographicException("Install meta is malformed.");
        var data = Convert.FromBase64String(parts[0]);
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(Key, data), Convert.FromBase64String(parts[1])))
            throw new CryptographicException("Install meta has been altered.");
        return Encoding.UTF8.GetString(data);
    }
}
