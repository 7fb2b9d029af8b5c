using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace ExchangeReportPlus.Infrastructure.Security;

/// <summary>
/// Opens sealed report scripts: ScriptCiphertext = Base64(nonce[12] | ciphertext | tag[16]) under AES-GCM,
/// ScriptSignature = RSA PKCS#1 v1.5 SHA-256 over the UTF-8 ciphertext string, ScriptHash = hex SHA-256 of the script.
/// </summary>
public static class ReportScriptProtector
{
    /// <summary>The installer key on Windows, else ReportScript:SymmetricKeyBase64 in Development; null when neither is set.</summary>
    public static byte[]? ResolveKey(IConfiguration config, IHostEnvironment environment)
    {
        if (ReportScriptSplitKey.TryResolveFullKey(out var fullKey))
            return fullKey;

        var devKey = config["ReportScript:SymmetricKeyBase64"];
        return environment.IsDevelopment() && !string.IsNullOrWhiteSpace(devKey) ? Convert.FromBase64String(devKey.Trim()) : null;
    }

    /// <summary>Verifies the signature, decrypts and checks the hash; throws CryptographicException when any step fails.</summary>
    public static string Open(string ciphertext, string signature, string hash, string publicKeyPem, byte[] key)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(ciphertext), Convert.FromBase64String(signature),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new CryptographicException("The report script signature is not valid.");

            var sealedBytes = Convert.FromBase64String(ciphertext);
            var plain = new byte[sealedBytes.Length - 28];
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(12, plain.Length), sealedBytes.AsSpan(sealedBytes.Length - 16), plain);

            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(plain)), hash.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("The report script does not match its hash.");

            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is not CryptographicException || ex is AuthenticationTagMismatchException)
        {
            throw new CryptographicException("The report script could not be opened: " + ex.Message, ex);
        }
    }
}
