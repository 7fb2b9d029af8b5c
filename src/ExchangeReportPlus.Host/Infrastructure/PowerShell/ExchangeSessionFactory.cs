/*
 * Turns a stored ExchangeInstance into a signed-in ExchangeSession. ConnectAsync reads the typed
 * config by Type and decrypts the secret with the data protector. It then opens a new runspace,
 * optionally imports the module named by ExchangeStandIn:ModulePath, and runs either the On-Prem
 * remote PowerShell script or the Exchange Online app-only script. Protect and Unprotect share one
 * protector, so a secret written through Protect is one that ConnectAsync can read back. The
 * constructor also sets the certificate data folder that other code shares.
 */
using System.Management.Automation;
using System.Net;
using System.Security.Cryptography;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Infrastructure.Security;
using Microsoft.AspNetCore.DataProtection;

namespace ExchangeReportPlus.Infrastructure.PowerShell;

/// <summary>A signed-in session and what the sign-in found.</summary>
public sealed record ExchangeConnection(ExchangeSession Session, string Message, string? DiscoveredDomainController);

/// <summary>
/// Opens Exchange sessions for stored instances (On-Prem remote PowerShell, or Exchange Online app-only sign-in)
/// and protects the instances' secrets.
/// </summary>
public sealed class ExchangeSessionFactory
{
    /// <summary>
    /// Any error stops the script. With Strict false, the remoting session skips CA, name and
    /// revocation checks. The remote session is kept in $global:ExchangeSession for the close
    /// script. The single output object carries the Exchange server count and the first domain
    /// controller's host name.
    /// </summary>
    private const string OnPremConnectScript = """
        param($Server, $Credential, $Strict, $DomainController)
        $ErrorActionPreference = 'Stop'
        $options = @{}; $dcOption = @{}
        if ($DomainController) { $dcOption.DomainController = $DomainController }
        if (-not $Strict) { $options.SessionOption = New-PSSessionOption -SkipCACheck -SkipCNCheck -SkipRevocationCheck }
        $global:ExchangeSession = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri "https://$Server/PowerShell/" -Credential $Credential -Authentication Kerberos @options
        Import-PSSession -Session $global:ExchangeSession -DisableNameChecking -AllowClobber | Out-Null
        $servers = @(Get-ExchangeServer @dcOption)
        [pscustomobject]@{ Servers = $servers.Count; DomainController = (Get-DomainController | Select-Object -First 1).DnsHostName }
        """;

    /// <summary>
    /// The one-mailbox read runs a real query after sign-in, so a session that cannot read
    /// mailboxes fails the connect.
    /// </summary>
    private const string ExchangeOnlineConnectScript = """
        param($AppId, $Organization, $CertificateFilePath, $CertificatePassword)
        $ErrorActionPreference = 'Stop'
        Connect-ExchangeOnline -AppId $AppId -Organization $Organization -CertificateFilePath $CertificateFilePath -CertificatePassword $CertificatePassword -ShowBanner:$false
        Get-EXOMailbox -ResultSize 1 | Out-Null
        """;

    private readonly IDataProtector protector;
    private readonly string? standInModule;
    private readonly string? standInData;

    /// <summary>
    /// Sets the static ExchangeOnlineCertStoragePaths.DataPath that all callers share. Resolve
    /// joins relative settings to the content root and turns blank settings into null.
    /// </summary>
    public ExchangeSessionFactory(IConfiguration config, IHostEnvironment env, IDataProtectionProvider dataProtection)
    {
        // The purpose string must stay the same, or values protected earlier can no longer be
        // unprotected.
        protector = dataProtection.CreateProtector("ExchangeReportPlus.Instances.Secrets");
        string? Resolve(string key) => string.IsNullOrWhiteSpace(config[key]) ? null : Path.GetFullPath(config[key]!, env.ContentRootPath);
        ExchangeOnlineCertStoragePaths.DataPath = Resolve("Storage:DataPath") ?? Path.Combine(env.ContentRootPath, "data");
        standInModule = Resolve("ExchangeStandIn:ModulePath");
        standInData = Resolve("ExchangeStandIn:DataPath");
    }

    public string Protect(string secret) => protector.Protect(secret);

    /// <summary>Signs in to the instance; throws InvalidOperationException with the reason when that fails.</summary>
    public Task<ExchangeConnection> ConnectAsync(ExchangeInstance instance, CancellationToken ct = default) => Task.Run(() =>
    {
        // Any Type other than "OnPrem" is read as Exchange Online.
        var onPrem = instance.Type == "OnPrem" ? InstanceConfigJson.Read<OnPremConfig>(instance.ConfigJson) : null;
        var online = onPrem is null ? InstanceConfigJson.Read<ExchangeOnlineConfig>(instance.ConfigJson) : null;
        var secret = onPrem is not null
            ? Unprotect(onPrem.EncryptedPassword, "password")
            : Unprotect(online!.EncryptedCertPassword, "certificate password");

        // Each connect gets its own runspace. It belongs to the returned connection, or is
        // disposed if connecting fails.
        var session = new ExchangeSession();
        try
        {
            // Imported before the connect script so that its commands exist when that script runs.
            if (standInModule is not null)
                session.Invoke("param($Path, $Data) Import-Module $Path -ArgumentList $Data",
                    new Dictionary<string, object?> { ["Path"] = standInModule, ["Data"] = standInData }, ct);

            if (onPrem is not null)
            {
                var host = onPrem.GetRemotePowerShellComputerName();
                // Set before connecting, so a failure after New-PSSession still removes the remote
                // session when the catch disposes it.
                session.CloseScript = "if ($global:ExchangeSession) { Remove-PSSession -Session $global:ExchangeSession }";
                var result = session.Invoke(OnPremConnectScript, new Dictionary<string, object?>
                {
                    ["Server"] = host,
                    ["Credential"] = new PSCredential(onPrem.Username.Trim(), new NetworkCredential("", secret).SecurePassword),
                    ["Strict"] = onPrem.UseSecureConnection,
                    ["DomainController"] = onPrem.DomainController.Trim(),
                }, ct);
                // Read from the script's output object; both values are null if the script
                // returned nothing.
                var servers = result.FirstOrDefault()?.Properties["Servers"]?.Value;
                var dc = result.FirstOrDefault()?.Properties["DomainController"]?.Value as string;
                // A configured controller is used first. The discovered one is shown only when
                // none is configured, and only then returned as DiscoveredDomainController.
                var usedDc = string.IsNullOrWhiteSpace(onPrem.DomainController) ? dc : onPrem.DomainController.Trim();
                var message = $"Connected to Exchange Server {host} ({servers} Exchange server(s) found)."
                    + (string.IsNullOrWhiteSpace(usedDc) ? "" : $" Domain controller: {usedDc}.");
                return new ExchangeConnection(session, message, string.IsNullOrWhiteSpace(onPrem.DomainController) ? dc : null);
            }

            session.CloseScript = "Disconnect-ExchangeOnline -Confirm:$false";
            session.Invoke(ExchangeOnlineConnectScript, new Dictionary<string, object?>
            {
                ["AppId"] = online!.ClientId.Trim(),
                ["Organization"] = online.TenantName.Trim(),
                ["CertificateFilePath"] = online.CertificatePath,
                ["CertificatePassword"] = new NetworkCredential("", secret).SecurePassword,
            }, ct);
            return new ExchangeConnection(session, $"Connected to Exchange Online tenant {online.TenantName.Trim()}.", null);
        }
        catch
        {
            // Runs the close script and closes the runspace before the error is rethrown.
            session.Dispose();
            throw;
        }
    }, ct);

    /// <summary>
    /// Empty stored text gives an empty secret. Text the key ring cannot decrypt becomes an
    /// InvalidOperationException that asks the user to enter the secret again.
    /// </summary>
    private string Unprotect(string value, string what)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        try { return protector.Unprotect(value); }
        catch (CryptographicException)
        {
            throw new InvalidOperationException($"The stored {what} could not be decrypted. Edit the instance and enter it again.");
        }
    }
}
