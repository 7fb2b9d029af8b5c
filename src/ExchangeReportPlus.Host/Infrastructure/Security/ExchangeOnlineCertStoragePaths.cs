namespace ExchangeReportPlus.Infrastructure.Security;

/// <summary>Per-instance certificate folders under the app's data folder (Storage:DataPath).</summary>
public static class ExchangeOnlineCertStoragePaths
{
    /// <summary>The app's data folder; set from configuration at start.</summary>
    public static string DataPath { get; set; } = Path.GetFullPath("data");

    public static string GetInstanceFolder(Guid instanceId) =>
        Path.Combine(DataPath, "certs", instanceId.ToString("N"));

    public static void EnsureInstanceFolder(Guid instanceId) =>
        Directory.CreateDirectory(GetInstanceFolder(instanceId));

    public static void DeleteInstanceCerts(Guid instanceId)
    {
        var folder = GetInstanceFolder(instanceId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
    }
}
