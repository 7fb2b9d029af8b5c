// Stand-in for Windows' own account check (LogonUser / PrincipalContext.ValidateCredentials),
// which can't run here: it checks a name and password against the accounts held in a JSON file
// ([{ "name": "DOMAIN\\user", "salt": base64, "hash": base64 PBKDF2-SHA256, 100,000 rounds }]).
using System.Security.Cryptography;
using System.Text.Json;

namespace WindowsAccounts;

public sealed record WindowsAccount(string Name, string Salt, string Hash);

public sealed class WindowsAccountStore(string filePath)
{
    private const int Iterations = 100_000;

    /// <summary>
    /// Accepts DOMAIN\user, user@domain or a bare user name. Returns the account's DOMAIN\user name
    /// when the password matches, else null. The file is read on each call.
    /// </summary>
    public string? Validate(string userName, string password)
    {
        var (domain, user) = Split(userName.Trim());
        var accounts = JsonSerializer.Deserialize<WindowsAccount[]>(File.ReadAllText(filePath), JsonSerializerOptions.Web) ?? [];
        foreach (var account in accounts)
        {
            var (d, u) = Split(account.Name);
            if (!u.Equals(user, StringComparison.OrdinalIgnoreCase)
                || (domain != null && !domain.Equals(d, StringComparison.OrdinalIgnoreCase)))
                continue;
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(account.Salt), Iterations, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(account.Hash)) ? account.Name : null;
        }
        return null;
    }

    /// <summary>"user@reportex.local" gives domain "reportex".</summary>
    private static (string? Domain, string User) Split(string name)
    {
        var i = name.IndexOf('\\');
        if (i >= 0) return (name[..i], name[(i + 1)..]);
        i = name.IndexOf('@');
        return i >= 0 ? (name[(i + 1)..].Split('.')[0], name[..i]) : (null, name);
    }
}
