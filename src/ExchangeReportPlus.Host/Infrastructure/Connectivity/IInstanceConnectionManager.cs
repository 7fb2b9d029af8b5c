using System.Management.Automation;

namespace ExchangeReportPlus.Infrastructure.Connectivity;

public enum InstanceConnectionState
{
    Disconnected,
    Connecting,
    Ready,
    Failed
}

public sealed record InstanceConnectionInfo(InstanceConnectionState State, string? LastError = null);

/// <summary>Holds one live Exchange session per enabled instance.</summary>
public interface IInstanceConnectionManager
{
    /// <summary>Raised, from any thread, whenever an instance's connection state changes.</summary>
    event Action? Changed;

    /// <summary>Drops any existing session and connects again; a failed connection ends in Failed, never an exception.</summary>
    Task ConnectAsync(Guid instanceId, CancellationToken ct = default);

    InstanceConnectionInfo? Get(Guid instanceId);

    bool IsConnected(Guid instanceId);

    void Disconnect(Guid instanceId);

    /// <summary>
    /// Runs the script in the instance's live session with the parameters bound by name. Throws
    /// InvalidOperationException when the instance is not connected or the script fails.
    /// </summary>
    Task<IReadOnlyList<PSObject>> InvokeScriptAsync(Guid instanceId, string script,
        IReadOnlyDictionary<string, object?> parameters, CancellationToken ct = default);
}
