/*
 * Keeps one Exchange session per instance id, each held in a Slot that stands for a single
 * connection attempt. ConnectAsync stores a fresh Slot, loads the instance row, signs in through
 * ExchangeSessionFactory, and keeps the session only if its Slot is still the one stored.
 * Disconnect and any newer ConnectAsync replace the Slot, so a late result is thrown away. The
 * slots dictionary is touched only under gate, while signing out and the Changed event happen
 * outside it.
 */
using System.Management.Automation;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Infrastructure.PowerShell;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Infrastructure.Connectivity;

public sealed class InstanceConnectionManager(
    IDbContextFactory<ExchangeReportPlusDbContext> dbFactory,
    ExchangeSessionFactory sessions) : IInstanceConnectionManager, IDisposable
{
    private sealed class Slot
    {
        /// <summary>
        /// Each attempt starts as Connecting; ConnectAsync overwrites Info once the attempt ends.
        /// </summary>
        public InstanceConnectionInfo Info = new(InstanceConnectionState.Connecting);
        public ExchangeSession? Session;
    }

    private readonly Dictionary<Guid, Slot> slots = new();
    private readonly Lock gate = new();

    public event Action? Changed;

    public async Task ConnectAsync(Guid instanceId, CancellationToken ct = default)
    {
        var slot = new Slot();
        // Storing the new Slot first shows the instance as Connecting at once and signs out any
        // previous session.
        Replace(instanceId, slot);
        ExchangeSession? session = null;
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            var row = await db.ExchangeInstances.AsNoTracking().FirstOrDefaultAsync(x => x.Id == instanceId, ct);
            if (row is not { IsEnabled: true })
            {
                slot.Info = new(InstanceConnectionState.Disconnected, row is null ? "Instance not found." : "Instance is disabled.");
            }
            else
            {
                // The connection message and discovered domain controller are dropped; only the
                // session is kept.
                session = (await sessions.ConnectAsync(row, ct)).Session;
                slot.Info = new(InstanceConnectionState.Ready);
            }
        }
        catch (Exception ex)
        {
            slot.Info = new(InstanceConnectionState.Failed, ex.Message);
        }

        lock (gate)
        {
            // A newer ConnectAsync or a Disconnect replaced this attempt: its session is not kept.
            if (slots.GetValueOrDefault(instanceId) == slot)
                (slot.Session, session) = (session, null);
        }
        // Still non-null only when the Slot was replaced, so the new session is signed out instead
        // of being kept.
        session?.Dispose();
        Changed?.Invoke();
    }

    public InstanceConnectionInfo? Get(Guid instanceId)
    {
        lock (gate) return slots.GetValueOrDefault(instanceId)?.Info;
    }

    public bool IsConnected(Guid instanceId) => Get(instanceId)?.State == InstanceConnectionState.Ready;

    public void Disconnect(Guid instanceId) => Replace(instanceId, null);

    public Task<IReadOnlyList<PSObject>> InvokeScriptAsync(Guid instanceId, string script,
        IReadOnlyDictionary<string, object?> parameters, CancellationToken ct = default)
    {
        ExchangeSession? session;
        // The lock covers only the lookup; the script runs outside it, and ExchangeSession itself
        // runs one script at a time.
        lock (gate) session = slots.GetValueOrDefault(instanceId)?.Session;
        if (session is null)
            throw new InvalidOperationException("The Exchange instance is not connected.");
        return session.InvokeAsync(script, parameters, ct);
    }

    private void Replace(Guid instanceId, Slot? slot)
    {
        ExchangeSession? old;
        lock (gate)
        {
            old = slots.GetValueOrDefault(instanceId)?.Session;
            if (slot is null) slots.Remove(instanceId);
            else slots[instanceId] = slot;
        }
        // Signing out can take a while; it runs in the background.
        if (old is not null)
            Task.Run(old.Dispose);
        Changed?.Invoke();
    }

    /// <summary>
    /// Signs out each session synchronously, unlike Replace, which does it in the background.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            foreach (var slot in slots.Values)
                slot.Session?.Dispose();
            slots.Clear();
        }
    }
}
