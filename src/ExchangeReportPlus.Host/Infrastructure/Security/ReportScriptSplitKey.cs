using System.Security.Cryptography;
using Microsoft.Win32;

namespace ExchangeReportPlus.Infrastructure.Security;

/// <summary>
/// The installer's report-script key (protection profile): two 32-byte halves under HKLM\SOFTWARE\ReportEx,
/// ScriptKeyPart (Base64) and ScriptKeyProtected (Base64, DPAPI machine scope), joined by XOR.
/// </summary>
public static class ReportScriptSplitKey
{
    private const string RegistryKeyPath = @"SOFTWARE\ReportEx";

    /// <summary>False off Windows or when the installer has not written both halves.</summary>
    public static bool TryResolveFullKey(out byte[] fullKey)
    {
        fullKey = [];
        if (!OperatingSystem.IsWindows())
            return false;

        using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
        if (key?.GetValue("ScriptKeyPart") is not string part || key.GetValue("ScriptKeyProtected") is not string protectedPart)
            return false;

        try
        {
            var a = Convert.FromBase64String(part);
            var b = ProtectedData.Unprotect(Convert.FromBase64String(protectedPart), null, DataProtectionScope.LocalMachine);
            if (a.Length != 32 || b.Length != 32)
                return false;

            fullKey = new byte[32];
            for (var i = 0; i < fullKey.Length; i++)
                fullKey[i] = (byte)(a[i] ^ b[i]);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
