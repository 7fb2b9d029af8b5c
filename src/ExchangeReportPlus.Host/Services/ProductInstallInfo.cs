/*
 * Resolves the product build number and release date once, in the constructor. Development hosts
 * read both values only from configuration. Other hosts read the Windows registry first and fill
 * any missing or blank value from configuration. The read-only display properties then format
 * whatever was found.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Loads installer-stamped BuildNo / ReleaseDate.
/// </summary>
public sealed class ProductInstallInfo
{
    private const string RegistryKeyPath = @"SOFTWARE\ReportEx";

    public string? BuildNo { get; }
    public string? ReleaseDate { get; }

    public ProductInstallInfo(IConfiguration configuration, IHostEnvironment environment)
    {
        // In development the registry is never read, so configuration alone decides both values.
        if (environment.IsDevelopment())
        {
            BuildNo = NullIfEmpty(configuration["Product:BuildNo"]);
            ReleaseDate = NullIfEmpty(configuration["Product:ReleaseDate"]);
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            // A missing key yields null, and a value that is not a string is dropped by the
            // as-cast; either way the configuration fallback below takes over.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            BuildNo = key?.GetValue("BuildNo") as string;
            ReleaseDate = key?.GetValue("ReleaseDate") as string;
        }

        // Fallback to configuration when the registry has no value
        if (string.IsNullOrWhiteSpace(BuildNo))
            BuildNo = NullIfEmpty(configuration["Product:BuildNo"]);
        if (string.IsNullOrWhiteSpace(ReleaseDate))
            ReleaseDate = NullIfEmpty(configuration["Product:ReleaseDate"]);
    }

    public string BrowserTitle
    {
        get
        {
            // A blank or missing build number gives the bare product name with no version suffix.
            if (!string.IsNullOrWhiteSpace(BuildNo))
                return $"ReportEx - v{BuildNo}";
            return "ReportEx";
        }
    }

    public string VersionLabel =>
        !string.IsNullOrWhiteSpace(BuildNo) ? $"v{BuildNo.Trim()}" : string.Empty;

    public string ReleaseDateLabel =>
        !string.IsNullOrWhiteSpace(ReleaseDate) ? $"Released on {ReleaseDate}" : string.Empty;

    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
