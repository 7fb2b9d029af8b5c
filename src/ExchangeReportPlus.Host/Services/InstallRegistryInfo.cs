/*
 * Reads the installer's string values from the local machine registry once, at construction, into
 * a case-insensitive dictionary that does not change afterwards.
 */
using Microsoft.Win32;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Every string value the installer stamped under HKLM\SOFTWARE\ReportEx, read once.
/// Empty off Windows.
/// </summary>
public sealed class InstallRegistryInfo
{
    private const string RegistryKeyPath = @"SOFTWARE\ReportEx";

    public IReadOnlyDictionary<string, string> Values { get; }

    public InstallRegistryInfo()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (OperatingSystem.IsWindows())
        {
            // A missing key gives no names, so Values stays empty; non-string and blank values are
            // skipped and the rest are trimmed.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            foreach (var name in key?.GetValueNames() ?? [])
                if (key!.GetValue(name) is string s && !string.IsNullOrWhiteSpace(s))
                    values[name] = s.Trim();
        }
        Values = values;
    }
}
