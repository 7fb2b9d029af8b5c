/*
 * Runs raw connection-test error text through an ordered table of case-insensitive regex patterns,
 * each paired with a template that takes the instance name as {0}. The first pattern that matches
 * wins, and text that matches none is passed through behind a short prefix. Each report-run
 * license decision maps to a fixed sentence, and any other value gets a catch-all sentence.
 */
using System.Text.RegularExpressions;
using ExchangeReportPlus.Shared.Licensing;

namespace ExchangeReportPlus.Infrastructure;

/// <summary>Turns raw connection errors into sentences a user can act on.</summary>
public static class UserFacingMessageFormatter
{
    /// <summary>
    /// Entries are tried top to bottom and the first match is used, so broad patterns sit late. For
    /// example, "logon failure ... timed out" reports a refused sign-in rather than a timeout. An
    /// error naming a thumbprint hits the registration entry before the broad certificate/TLS
    /// entry. Each Text has one {0} placeholder for the instance name.
    /// </summary>
    private static readonly (Regex Pattern, string Text)[] ConnectivityMessages =
    [
        (Rx("could not be decrypted"), "The stored secret of {0} could not be decrypted on this computer. Edit the instance and enter it again."),
        (Rx("WSMan|WinRM client"), "Remote PowerShell (WinRM) is not available on this computer, so {0} cannot be reached."),
        (Rx("AADSTS90002|tenant .*not found"), "The tenant of {0} was not found. Check the tenant name (yourtenant.onmicrosoft.com)."),
        (Rx("AADSTS700016|application .*not found"), "The Client ID of {0} is not an app registration in this tenant. Check the Client ID."),
        (Rx("AADSTS700027|thumbprint|not registered"),
            "The certificate of {0} is not registered with its app. Upload the .cer file to the app registration in Entra ID, then test again."),
        (Rx("password may be incorrect|provided password|invalid password|network password"),
            "The certificate password of {0} is wrong, so the certificate cannot be opened."),
        (Rx("CertificateFilePath|Could not find file|Cannot find path|certificate file|find the certificate|FileNotFound"),
            "The certificate file of {0} was not found. Upload or generate the certificate again."),
        (Rx("cannot find the computer|No such host|could not be resolved|name resolution|host is unknown"),
            "The Exchange server of {0} could not be found. Check the server name and that it can be reached from this computer."),
        (Rx("certificate.*(trust|valid|CA\\b|common name|revocation)|SSL|TLS"),
            "The HTTPS certificate of the Exchange server of {0} is not trusted. Install a trusted certificate or clear \"Validate TLS certificates (strict)\"."),
        (Rx("Access is denied|logon failure|user name or password|username or password|unauthori"),
            "Sign-in to {0} was refused. Check the username (DOMAIN\\user) and the password."),
        (Rx("timed? ?out"), "The connection to {0} timed out. Try again, or check that the server can be reached."),
    ];

    /// <summary>A readable sentence naming the instance; unknown errors keep their own text.</summary>
    public static string ForConnectivityTestDisplay(string message, string instanceName)
    {
        // A blank or whitespace name falls back to "this instance", so every template still reads
        // as a sentence; " EX01 " becomes "EX01".
        var name = string.IsNullOrWhiteSpace(instanceName) ? "this instance" : instanceName.Trim();
        foreach (var (pattern, text) in ConnectivityMessages)
        {
            // message must not be null, because Regex.IsMatch throws ArgumentNullException on a
            // null input.
            if (pattern.IsMatch(message))
                return string.Format(text, name);
        }
        // When no pattern matched, the raw error text is kept so the user still sees the cause,
        // e.g. "Could not connect to EX01: <error>".
        return $"Could not connect to {name}: {message}";
    }

    /// <summary>Why a report may not run, in the words of the license status messages.</summary>
    public static string ForReportLicense(ReportRunDecision decision) => decision switch
    {
        ReportRunDecision.Allowed => "The report can run.",
        ReportRunDecision.TrialDailyLimitReached => "The daily report limit of the trial has been reached. Activate a license to unlock all.",
        ReportRunDecision.TrialUnavailableReportLimitReached =>
            "The demo period has ended. Free access is limited to 10 reports. Activate a license to unlock all.",
        ReportRunDecision.LicenseExpired => "Your annual license has expired.",
        ReportRunDecision.LicenseNotActivated => "Your license is not activated on this installation.",
        ReportRunDecision.LcSignatureInvalid => "The license file's signature is not valid.",
        ReportRunDecision.LcNameMismatch => "The license is issued to a different organization or computer.",
        _ => "Your license is invalid or blocked.",
    };

    /// <summary>
    /// IgnoreCase with CultureInvariant makes matching independent of the machine's culture. Each
    /// pattern is built once, when the static table is created.
    /// </summary>
    private static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
