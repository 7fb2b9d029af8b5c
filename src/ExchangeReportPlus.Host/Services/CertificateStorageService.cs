using ExchangeReportPlus.Infrastructure.Security;
using Microsoft.AspNetCore.Components.Forms;

namespace ExchangeReportPlus.Host.Services;

/// <summary>
/// Saves uploaded certificate files to a per-instance folder and returns the saved path.
/// </summary>
public sealed class CertificateStorageService
{
    /// <summary>
    /// Writes into the instance folder, creating it if needed. An existing file with the same name
    /// is replaced.
    /// </summary>
    public async Task<string> SaveAsync(Guid instanceId, IBrowserFile file, CancellationToken cancellationToken = default)
    {
        var folder = ExchangeOnlineCertStoragePaths.GetInstanceFolder(instanceId);
        Directory.CreateDirectory(folder);

        // Only the final path segment of the browser-supplied name is kept, so directory parts in
        // the name are dropped.
        var fileName = Path.GetFileName(file.Name);
        var destPath = Path.Combine(folder, fileName);

        await using var dest = File.Create(destPath);
        // The limit is 10 * 1024 * 1024 = 10,485,760 bytes. A larger upload throws while it is
        // being read.
        await using var src  = file.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024, cancellationToken);
        await src.CopyToAsync(dest, cancellationToken);

        return destPath;
    }

    /// <summary>
    /// Saves raw bytes to the per-instance cert folder and returns the saved path.
    /// Overwrites any file with the same name — useful for GUI-generated keys.
    /// </summary>
    public Task<string> SaveBytesAsync(Guid instanceId, string fileName, byte[] content,
        CancellationToken cancellationToken = default)
    {
        // The write below is synchronous, so cancellation is only checked here, before anything is
        // written.
        cancellationToken.ThrowIfCancellationRequested();

        ExchangeOnlineCertStoragePaths.EnsureInstanceFolder(instanceId);

        // Any directory part of the name is removed, the same as for uploads.
        var safeName = Path.GetFileName(fileName);
        var destPath = Path.Combine(ExchangeOnlineCertStoragePaths.GetInstanceFolder(instanceId), safeName);

        File.WriteAllBytes(destPath, content);
        return Task.FromResult(destPath);
    }

    /// <summary>
    /// Deletes the per-instance cert folder and all files inside it.
    /// </summary>
    public void DeleteInstanceCerts(Guid instanceId) =>
        ExchangeOnlineCertStoragePaths.DeleteInstanceCerts(instanceId);

    /// <summary>
    /// Returns just the filename portion for display purposes.
    /// </summary>
    public static string GetDisplayName(string certPath)
        => string.IsNullOrEmpty(certPath) ? string.Empty : Path.GetFileName(certPath);

    /// <summary>
    /// Saves an uploaded file to a unique temp path and returns it.
    /// Used for transient wizard tests — caller is responsible for deletion.
    /// </summary>
    public async Task<string> SaveToTempAsync(IBrowserFile file, CancellationToken cancellationToken = default)
    {
        var fileName = Path.GetFileName(file.Name);
        // The N-format GUID prefix keeps names unique across concurrent tests, so uploads that
        // share a filename do not collide.
        var destPath = Path.Combine(Path.GetTempPath(), $"erp_test_cert_{Guid.NewGuid():N}_{fileName}");

        await using var dest = File.Create(destPath);
        await using var src  = file.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024, cancellationToken);
        await src.CopyToAsync(dest, cancellationToken);

        return destPath;
    }
}
