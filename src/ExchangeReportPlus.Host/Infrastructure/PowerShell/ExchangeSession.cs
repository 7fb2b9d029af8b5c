using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace ExchangeReportPlus.Infrastructure.PowerShell;

/// <summary>One local PowerShell runspace holding a signed-in Exchange session; scripts run one at a time.</summary>
public sealed class ExchangeSession : IDisposable
{
    private readonly Runspace runspace;
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>Script that signs the session out when it is disposed.</summary>
    public string? CloseScript { get; set; }

    public ExchangeSession()
    {
        var iss = InitialSessionState.CreateDefault();
        // Setting the execution policy throws off Windows.
        if (OperatingSystem.IsWindows())
            iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.RemoteSigned;
        runspace = RunspaceFactory.CreateRunspace(iss);
        runspace.Open();
    }

    /// <summary>Runs the script under the session's lock, off the caller's thread.</summary>
    public async Task<IReadOnlyList<PSObject>> InvokeAsync(string script, IReadOnlyDictionary<string, object?> parameters,
        CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try { return await Task.Run(() => Invoke(script, parameters, ct), ct); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Runs the script with its parameters bound by name. A terminating error or any error record
    /// throws InvalidOperationException with the PowerShell error's message.
    /// </summary>
    public IReadOnlyList<PSObject> Invoke(string script, IReadOnlyDictionary<string, object?> parameters,
        CancellationToken ct = default)
    {
        using var ps = System.Management.Automation.PowerShell.Create();
        ps.Runspace = runspace;
        ps.AddScript(script);
        foreach (var (name, value) in parameters)
            ps.AddParameter(name, value);
        using var stop = ct.Register(() => ps.BeginStop(null, null));
        List<PSObject> output;
        try { output = ps.Invoke().Where(o => o is not null).ToList(); }
        catch (RuntimeException ex) { throw new InvalidOperationException(ex.ErrorRecord?.ToString() ?? ex.Message, ex); }
        if (ps.Streams.Error.Count > 0)
            throw new InvalidOperationException(ps.Streams.Error[0].ToString());
        return output;
    }

    public void Dispose()
    {
        if (CloseScript is not null)
        {
            try { Invoke(CloseScript, new Dictionary<string, object?>()); }
            catch { /* best-effort sign-out */ }
        }
        runspace.Dispose();
        gate.Dispose();
    }
}
