/*
 * Each public method opens its own short-lived context from the factory, so calls share no tracked
 * state. Saving sends the form through BuildConfigJson, which trims fields, encrypts new secrets
 * through the session factory and keeps the stored ciphertext when a secret is left blank. Once
 * the row is saved, the connection manager is asked to connect without the caller waiting. Create,
 * delete and set-default keep the IsDefault flag on one row per type. Connection tests build a
 * fresh session that is disposed in the background, and they return failures as results rather
 * than exceptions.
 */
using ExchangeReportPlus.Host;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Connectivity;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Infrastructure.PowerShell;
using Microsoft.EntityFrameworkCore;

namespace ExchangeReportPlus.Modules.Instances;

/// <summary>
/// Stores Exchange instances (secrets encrypted with Data Protection), tests their connections and keeps
/// the live sessions of the connection manager in step with the rows.
/// </summary>
public sealed class InstancesService(
    IDbContextFactory<ExchangeReportPlusDbContext> dbFactory,
    ExchangeSessionFactory sessions,
    IInstanceConnectionManager connections,
    CertificateStorageService certStore)
{
    public async Task<IReadOnlyList<ExchangeInstanceDto>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var rows = await db.ExchangeInstances.AsNoTracking().ToListAsync(ct);
        // All rows are loaded first and then sorted in memory by name, ignoring case.
        return rows.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(ExchangeInstanceDto.From).ToList();
    }

    public async Task<ExchangeInstanceDto> CreateAsync(SaveInstanceRequest request, Guid id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var now = DateTimeOffset.UtcNow;
        // The caller supplies the id, so it can be known before the row exists, for example as the
        // instanceId passed to GenerateAndSave.
        var row = new ExchangeInstance
        {
            Id = id,
            Name = request.Name.Trim(),
            Type = request.Type,
            ConfigJson = BuildConfigJson(request, null),
            IsEnabled = true,
            // The first instance of a type becomes its default, as the start-up promotion would make it.
            IsDefault = !await db.ExchangeInstances.AnyAsync(x => x.Type == request.Type && x.IsDefault, ct),
            CreatedUtc = now,
            UpdatedUtc = now,
        };
        db.ExchangeInstances.Add(row);
        await db.SaveChangesAsync(ct);
        // The connection starts only after the commit, and this method returns without waiting for
        // it.
        connections.ConnectAsync(id).AndForget();
        return ExchangeInstanceDto.From(row);
    }

    /// <summary>Updates the name and settings; the type stays, and a blank secret keeps the stored one.</summary>
    public async Task<ExchangeInstanceDto> UpdateAsync(Guid id, SaveInstanceRequest request, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.ExchangeInstances.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new InvalidOperationException("Instance not found.");
        row.Name = request.Name.Trim();
        // Overriding Type with the stored row's type stops a form from switching the instance to
        // another type. Passing row.ConfigJson lets blank secrets keep their stored ciphertext.
        row.ConfigJson = BuildConfigJson(request with { Type = row.Type }, row.ConfigJson);
        row.UpdatedUtc = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        // A disabled instance is saved but not reconnected.
        if (row.IsEnabled)
            connections.ConnectAsync(id).AndForget();
        return ExchangeInstanceDto.From(row);
    }

    /// <summary>Removes the row, its live session and its certificate folder.</summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.ExchangeInstances.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (row is null)
            return false;
        db.ExchangeInstances.Remove(row);
        // Remove is only staged here. The id is excluded explicitly because the row is still in
        // the database until the single SaveChangesAsync commits the delete and the promotion
        // together.
        if (row.IsDefault)
        {
            // The oldest remaining instance of the type becomes its default (in memory: SQLite cannot order DateTimeOffset).
            var next = (await db.ExchangeInstances.Where(x => x.Type == row.Type && x.Id != id).ToListAsync(ct))
                .OrderBy(x => x.CreatedUtc).FirstOrDefault();
            // If no other instance of this type remains, the type is left without a default.
            if (next is not null)
                next.IsDefault = true;
        }
        await db.SaveChangesAsync(ct);
        // The live session and the certificate folder are removed only after the commit, so a
        // failed save leaves the row, the session and the files in place.
        connections.Disconnect(id);
        certStore.DeleteInstanceCerts(id);
        return true;
    }

    /// <summary>Makes the instance the default of its type.</summary>
    public async Task<bool> SetDefaultAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.ExchangeInstances.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (row is null)
            return false;
        // Every row of the type is loaded and flagged: true for the chosen id, false for all
        // others. This leaves exactly one default even if several were set before.
        foreach (var other in await db.ExchangeInstances.Where(x => x.Type == row.Type).ToListAsync(ct))
            other.IsDefault = other.Id == id;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Tests the form's values; on edit, blank secrets fall back to the stored ones. Never throws.</summary>
    public async Task<ConnectivityTestResult> TestFromFormAsync(string name, SaveInstanceRequest request, Guid? editingId,
        CancellationToken ct = default)
    {
        try
        {
            // This stays null for a new instance, or when the edited id has no row;
            // BuildConfigJson then starts from default settings.
            string? storedJson = null;
            if (editingId is { } id)
            {
                await using var db = await dbFactory.CreateDbContextAsync(ct);
                storedJson = await db.ExchangeInstances.Where(x => x.Id == id).Select(x => x.ConfigJson).FirstOrDefaultAsync(ct);
            }
            // The row is built only for the test and is never added to a context or saved. A form
            // that has not been saved has no id, so Guid.Empty is used.
            var instance = new ExchangeInstance
            {
                Id = editingId ?? Guid.Empty,
                Name = name,
                Type = request.Type,
                ConfigJson = BuildConfigJson(request, storedJson),
            };
            return await TestAsync(instance, ct);
        }
        catch (Exception ex)
        {
            // Any failure becomes a failed result carrying the exception text, whether it comes
            // from the database, a missing settings block or the connection.
            // ForConnectivityTestDisplay can turn that text into a sentence.
            return new ConnectivityTestResult(false, ex.Message);
        }
    }

    /// <summary>Tests a saved instance with a fresh session (not the live one). Never throws.</summary>
    public async Task<ConnectivityTestResult> TestConnectivityAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            var row = await db.ExchangeInstances.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
            return row is null ? new ConnectivityTestResult(false, "Instance not found.") : await TestAsync(row, ct);
        }
        catch (Exception ex)
        {
            return new ConnectivityTestResult(false, ex.Message);
        }
    }

    private async Task<ConnectivityTestResult> TestAsync(ExchangeInstance instance, CancellationToken ct)
    {
        // This method only reports success; any exception goes up to the two public callers, which
        // turn it into a failed result.
        var connection = await sessions.ConnectAsync(instance, ct);
        // The test session is disposed on a thread-pool thread without being awaited, so a slow
        // teardown does not delay the result.
        _ = Task.Run(connection.Session.Dispose);
        return new ConnectivityTestResult(true, connection.Message, connection.DiscoveredDomainController);
    }

    private string BuildConfigJson(SaveInstanceRequest request, string? storedJson)
    {
        // Blank or whitespace plain text keeps the stored ciphertext; any other value is encrypted
        // again. For example, editing with an empty password field leaves EncryptedPassword
        // unchanged.
        string Secret(string plain, string stored) => string.IsNullOrWhiteSpace(plain) ? stored : sessions.Protect(plain);

        // Any type other than "OnPrem" falls through to the Exchange Online settings.
        if (request.Type == "OnPrem")
        {
            var form = request.OnPrem ?? throw new InvalidOperationException("Exchange Server settings are missing.");
            // The stored settings supply only the secret; every other field comes from the form. A
            // blank root OU is stored as null.
            var stored = storedJson is null ? new OnPremConfig() : InstanceConfigJson.Read<OnPremConfig>(storedJson);
            return InstanceConfigJson.Write(new OnPremConfig
            {
                RemotePowerShellHost = form.RemotePowerShellHost.Trim(),
                DomainController = form.DomainController.Trim(),
                Username = form.Username.Trim(),
                EncryptedPassword = Secret(form.Password, stored.EncryptedPassword),
                UseSecureConnection = form.UseSecureConnection,
                RootOu = string.IsNullOrWhiteSpace(form.RootOu) ? null : form.RootOu.Trim(),
            });
        }

        var online = request.ExchangeOnline ?? throw new InvalidOperationException("Exchange Online settings are missing.");
        var storedOnline = storedJson is null ? new ExchangeOnlineConfig() : InstanceConfigJson.Read<ExchangeOnlineConfig>(storedJson);
        // CertificatePath is stored as given, without trimming. The certificate password follows
        // the same rule that a blank value keeps the stored one.
        return InstanceConfigJson.Write(new ExchangeOnlineConfig
        {
            TenantName = online.TenantName.Trim(),
            ClientId = online.ClientId.Trim(),
            CertificatePath = online.CertificatePath,
            EncryptedCertPassword = Secret(online.CertificatePassword, storedOnline.EncryptedCertPassword),
        });
    }
}
