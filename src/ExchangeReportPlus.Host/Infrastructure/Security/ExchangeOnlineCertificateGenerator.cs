using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ExchangeReportPlus.Host.Services;

namespace ExchangeReportPlus.Infrastructure.Security;

public sealed record GeneratedCertificate(string PfxPath, string Password, byte[] PublicCerBytes);

/// <summary>Creates the self-signed certificate an Entra app registration uses for Exchange Online app-only sign-in.</summary>
public sealed class ExchangeOnlineCertificateGenerator(CertificateStorageService certStore)
{
    /// <summary>
    /// Writes a new .pfx with a random password into the instance folder. The file name is unique, so a
    /// saved instance's certificate is never overwritten before the form is saved.
    /// </summary>
    public GeneratedCertificate GenerateAndSave(Guid instanceId, string displayName)
    {
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName($"ReportEx - {displayName}");
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: false));
        var now = DateTimeOffset.UtcNow;
        using var cert = request.CreateSelfSigned(now.AddMinutes(-10), now.AddYears(2));

        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var safeName = new string(displayName.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        var fileName = $"{safeName}_{now:yyyyMMddHHmmssfff}.pfx";
        // SaveBytesAsync writes synchronously and returns a completed task.
        var pfxPath = certStore.SaveBytesAsync(instanceId, fileName, cert.Export(X509ContentType.Pfx, password)).GetAwaiter().GetResult();
        return new GeneratedCertificate(pfxPath, password, cert.Export(X509ContentType.Cert));
    }
}
