/*
 * Drives the Instances page through bUnit, and calls InstancesService directly, to check how
 * Exchange instances are listed, tested, added, edited, made default and deleted, for both
 * on-premises and Exchange Online. xUnit builds a new class instance for each test, and each
 * instance opens one DI scope from the shared AppFactory. The rendered page, the service and the
 * toast list all resolve from that scope, so LastToast can read back toasts the page raised. Tests
 * that need Exchange Online to succeed first add a certificate thumbprint to the JSON data file
 * the fixture exposes. Results are then checked against rows read through fresh contexts from
 * app.NewDb. Names get a random suffix so rows from different tests can be told apart.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using AngleSharp.Dom;
using Bunit;
using ExchangeReportPlus.Host.Components.Pages;
using ExchangeReportPlus.Host.Components.Shared;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure;
using ExchangeReportPlus.Infrastructure.Connectivity;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Infrastructure.Security;
using ExchangeReportPlus.Modules.DesignSystem;
using ExchangeReportPlus.Modules.Instances;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Tests;

/// <summary>
/// xUnit passes the AppFactory that every test in the class shares. Dispose ends the scope that
/// this test instance opened.
/// </summary>
public sealed class InstancesTests(AppFactory app) : IClassFixture<AppFactory>, IDisposable
{
    /// <summary>
    /// The host and credentials the on-prem form fills in by default. The tests expect a
    /// connectivity test with these values to succeed, while other hosts or passwords fail with
    /// specific messages.
    /// </summary>
    private const string Host = "exch01.fabrikam.local", User = @"FABRIKAM\exadmin", Password = "Exchange#2026";
    private const string Tenant = "fabrikam.onmicrosoft.com", AppId = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// Timeout for every explicit wait on renderer work and on connection state. It is generous
    /// because page events queue behind the page's background work.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// One scope per test instance, so scoped services such as ToastService are not carried from
    /// one test into another.
    /// </summary>
    private readonly IServiceScope scope = app.Services.CreateScope();
    private InstancesService Svc => scope.ServiceProvider.GetRequiredService<InstancesService>();

    public void Dispose() => scope.Dispose();

    // ---- helpers
    private static string Unique(string prefix) => $"{prefix} {Guid.NewGuid():N}"[..(prefix.Length + 9)];

    /// <summary>
    /// Builds an OnPrem save request with a null Exchange Online part. The second and last fields
    /// of OnPremFormData are left as empty strings, and strict is passed through unchanged.
    /// </summary>
    private static SaveInstanceRequest OnPrem(string name, string host = Host, string user = User, string password = Password,
        bool strict = false) => new(name, "OnPrem", new OnPremFormData(host, "", user, password, strict, ""), null);

    /// <summary>
    /// Builds an ExchangeOnline save request with a null on-prem part. path names a PFX already on
    /// disk, and password is that PFX's password.
    /// </summary>
    private static SaveInstanceRequest Online(string name, string path, string password, string tenant = Tenant, string appId = AppId) =>
        new(name, "ExchangeOnline", null, new ExchangeOnlineFormData(tenant, appId, path, password));

    /// <summary>Registers the thumbprint for the stand-in's app, as an admin uploads the .cer in Entra ID.</summary>
    private void Register(string thumbprint)
    {
        // Rewrites the whole file: the thumbprint is appended to the first app of the first
        // tenant. The null-forgiving operators mean a missing node throws instead of being
        // skipped.
        var data = JsonNode.Parse(File.ReadAllText(app.ExchangeDataPath))!;
        data["Tenants"]![0]!["Apps"]![0]!["CertificateThumbprints"]!.AsArray().Add(thumbprint);
        File.WriteAllText(app.ExchangeDataPath, data.ToJsonString());
    }

    private static (byte[] Pfx, string Thumbprint) NewPfx(string password)
    {
        // A 2048-bit RSA self-signed certificate, valid from one day ago for 30 days, so it is
        // already valid when tested. It is exported as a password-protected PFX together with the
        // thumbprint that Register needs.
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return (cert.Export(X509ContentType.Pfx, password), cert.Thumbprint);
    }

    private ExchangeInstance Row(Guid id)
    {
        // A fresh, non-tracking context on each call, so asserts see what was committed rather
        // than a cached entity.
        using var db = app.NewDb();
        return db.ExchangeInstances.AsNoTracking().Single(x => x.Id == id);
    }

    private BunitContext Page(out IRenderedComponent<Instances> cut)
    {
        // Loose mode makes unplanned JS interop calls return defaults instead of failing the
        // render. The fallback provider lets the page resolve the app's services from the test's
        // scope. The caller owns the returned context and must dispose it.
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        cut = ctx.Render<Instances>();
        return ctx;
    }

    /// <summary>Waits for the button; <see cref="Button"/> reads it at once (inside a wait's check).</summary>
    private static IElement Btn(IRenderedComponent<Instances> cut, string text) => cut.Soon(() => Button(cut, text));

    /// <summary>
    /// First throws when no button has exactly this trimmed text, so this check fails instead of
    /// returning null.
    /// </summary>
    private static IElement Button(IRenderedComponent<Instances> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>Waits for the input: a change of type re-renders the form after queued work.</summary>
    private static IElement Input(IRenderedComponent<Instances> cut, string placeholder) =>
        cut.WaitForElement($"input[placeholder='{placeholder.Replace(@"\", @"\\")}']", Wait);

    /// <summary>
    /// Joins the text of every alert inside the modal with " | " so that Expect can search one
    /// string. The result is empty when no alert is shown.
    /// </summary>
    private static string Banner(IRenderedComponent<Instances> cut) =>
        string.Join(" | ", cut.FindAll(".modal .alert").Select(a => a.TextContent.Trim()));

    /// <summary>Waits for the banner: events queue behind the page's background work on the renderer.</summary>
    private static void Expect(IRenderedComponent<Instances> cut, string expected) => cut.WaitForAssertion(() =>
    {
        Assert.Contains(expected, Banner(cut));
        // The Test Connection button being enabled again marks the end of the test run, so the
        // banner is not accepted while a test is still running.
        Assert.False(Button(cut, "Test Connection").HasAttribute("disabled"));
    }, Wait);

    /// <summary>
    /// Clicks Test Connection and blocks until the banner contains the expected text and the button
    /// is usable again.
    /// </summary>
    private static void TestAndWait(IRenderedComponent<Instances> cut, string expected)
    {
        Btn(cut, "Test Connection").Click();
        Expect(cut, expected);
    }

    /// <summary>
    /// Returns an empty string when no toast has been raised, so asserts compare against text
    /// rather than null.
    /// </summary>
    private string LastToast() => scope.ServiceProvider.GetRequiredService<ToastService>().Toasts.LastOrDefault()?.Text ?? "";

    private void OpenOnlineForm(IRenderedComponent<Instances> cut, string name)
    {
        // The type select is changed before anything else: changing type re-renders the form, and
        // the tenant and client ID inputs only appear after that.
        Btn(cut, "Add Instance").Click();
        cut.Soon(() => cut.Find(".modal select")).Change("ExchangeOnline");
        Input(cut, "e.g. HQ Exchange").Change(name);
        Input(cut, "yourtenant.onmicrosoft.com").Change(Tenant);
        Input(cut, "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx").Change(AppId);
    }

    private void SaveAndExpectAdded(IRenderedComponent<Instances> cut, string name)
    {
        // Saving must both raise the success toast and put the new name into the rendered list.
        Btn(cut, "Save").Click();
        cut.Soon(() =>
        {
            Assert.Equal("Instance added successfully.", LastToast());
            Assert.Contains(name, cut.Markup);
        });
        // A fresh context, read after the wait, must hold an InstanceAdded audit row whose
        // Resource is the instance name.
        using var db = app.NewDb();
        Assert.True(db.ApplicationAuditLogs.Any(a => a.Action == "InstanceAdded" && a.Resource == name));
    }

    // ---- jobs

    [Fact]
    public void J1_list_filter_sort_page_and_details()
    {
        using var ctx = Page(out var cut);
        // The first span in each row's first cell holds the instance name; the list is re-read on
        // every call so each wait sees the current rows.
        List<string> Names() => cut.FindAll("tbody tr td:first-child > span:first-child").Select(s => s.TextContent).ToList();
        cut.Soon(() => Assert.Contains("HQ On-Premises Exchange", Names())); // the list loads after the first render
        // The type filter is found as the select whose options include All Types. The filter only
        // applies after Search is pressed.
        cut.FindAll("select").First(s => s.TextContent.Contains("All Types")).Change("ExchangeOnline");
        Btn(cut, "Search").Click();
        cut.Soon(() =>
        {
            Assert.DoesNotContain("Exchange Server", cut.FindAll("tbody tr").Select(r => r.TextContent));
            Assert.Contains("Microsoft 365 – Production", Names());
        });
        Btn(cut, "Reset").Click();
        cut.Soon(() =>
        {
            Assert.Contains("HQ On-Premises Exchange", Names());
            // After Reset the rows come back in name order, compared without regard to case.
            Assert.Equal(Names().Order(StringComparer.OrdinalIgnoreCase), Names());
        });
        // One click on the first sortable header flips the order to descending. The paging summary
        // must still be shown.
        cut.Find("th span.cursor-pointer").Click();
        cut.Soon(() =>
        {
            Assert.Equal(Names().OrderDescending(StringComparer.OrdinalIgnoreCase), Names());
            Assert.Contains("Showing 1 –", cut.Markup);
        });
        // The second button in the HQ row's action cell opens the menu that holds View Details.
        cut.FindAll("tbody tr").First(r => r.TextContent.Contains("HQ On-Premises Exchange")).QuerySelectorAll(".erp-action-cell button")[1].Click();
        Btn(cut, "View Details").Click();
        cut.Soon(() =>
        {
            Assert.Contains("Instance Details", cut.Markup);
            // The details view shows a placeholder for the stored password, never its value.
            Assert.Contains("(stored encrypted)", cut.Markup);
        });

        // Opens the second row's menu first, then the first row's menu while it is still open.
        cut.FindAll("button[title='More actions']")[1].Click();
        cut.FindAll("button[title='More actions']")[0].Click(); // a menu rendered earlier opens while another is open
        // The second-to-last arm call belongs to the menu opened first. Its third argument must
        // equal the single argument of the latest disarm.
        cut.Soon(() => Assert.Equal(ctx.JSInterop.Invocations["erpActionMenu.arm"][^2].Arguments[2],
            ctx.JSInterop.Invocations["erpActionMenu.disarm"][^1].Arguments[0])); // the closed menu's listener goes, not the new one's
    }

    [Fact]
    public async Task J2_add_on_prem_after_a_good_test_and_the_session_becomes_ready()
    {
        // A unique name, so the later Single lookup by name finds exactly this row.
        var name = Unique("OnPrem");
        using var ctx = Page(out var cut);
        Btn(cut, "Add Instance").Click();
        Input(cut, "e.g. HQ Exchange").Change(name);
        Input(cut, "e.g. 192.168.1.10 or mail.company.com").Change(Host);
        Input(cut, @"DOMAIN\admin").Change(User);
        // The password input has no placeholder, so it is found by its type inside the modal.
        cut.Soon(() => cut.Find(".modal input[type=password]")).Change(Password);
        TestAndWait(cut, "Connected to Exchange Server");
        // A successful test fills the blank domain-controller field with the value it detected.
        cut.Soon(() => Assert.Equal("dc01.fabrikam.local", cut.Find("input[placeholder^='Leave blank to detect']").GetAttribute("value")));
        SaveAndExpectAdded(cut, name);

        await using var db = app.NewDb();
        var id = db.ExchangeInstances.Single(x => x.Name == name).Id;
        var connections = app.Services.GetRequiredService<IInstanceConnectionManager>();
        // Connecting after a save runs in the background, so this polls every 100 ms until the
        // manager reports the instance connected or Wait runs out. The final state assert then
        // gives a precise failure instead of a bare timeout.
        var until = DateTime.UtcNow + Wait;
        while (!connections.IsConnected(id) && DateTime.UtcNow < until) await Task.Delay(100);
        Assert.Equal(InstanceConnectionState.Ready, connections.Get(id)?.State);
    }

    [Fact]
    public void J3_add_exchange_online_with_an_uploaded_pfx()
    {
        var (pfx, thumbprint) = NewPfx("Pfx#2026");
        // Registering the thumbprint before the form test is what lets the connection to the
        // tenant succeed.
        Register(thumbprint);
        var name = Unique("Upload");
        using var ctx = Page(out var cut);
        OpenOnlineForm(cut, name);
        // Uploads the PFX bytes through the page's InputFile under the file name upload.pfx.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(pfx, "upload.pfx"));
        // The input whose placeholder is Optional takes the PFX password.
        Input(cut, "Optional").Change("Pfx#2026");
        TestAndWait(cut, $"Connected to Exchange Online tenant {Tenant}.");
        SaveAndExpectAdded(cut, name);
        using var db = app.NewDb();
        var row = db.ExchangeInstances.Single(x => x.Name == name);
        // The saved path must end in the instance id in N format followed by the uploaded file
        // name, and the file must exist there.
        var path = InstanceConfigJson.Read<ExchangeOnlineConfig>(row.ConfigJson).CertificatePath;
        Assert.EndsWith(Path.Combine(row.Id.ToString("N"), "upload.pfx"), path);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void J4_add_exchange_online_with_a_generated_certificate()
    {
        var name = Unique("Generated");
        using var ctx = Page(out var cut);
        OpenOnlineForm(cut, name);
        // The second certSource radio switches from uploading a file to generating a certificate.
        cut.FindAll("input[name=certSource]")[1].Change(true);
        Btn(cut, "Generate Certificate").Click();
        Btn(cut, "Download public certificate (.cer)").Click();
        // Finds a button that shows only the given icon and has no text.
        IElement IconButton(string icon) => cut.Soon(() => cut.FindAll("button").First(b => b.QuerySelector("i." + icon) is not null && b.TextContent.Trim() == ""));
        IconButton("flaticon2-download-1").Click();
        IconButton("flaticon2-copy").Click();
        // Both the labelled .cer button and the download icon call downloadBase64File, so the
        // count must reach two.
        cut.WaitForAssertion(() => Assert.Equal(2, ctx.JSInterop.Invocations["downloadBase64File"].Count), Wait);
        cut.WaitForAssertion(() => Assert.Equal("Certificate password copied.", LastToast()), Wait);
        // The first argument of each download is base64. The first download is the public .cer and
        // the second is the PFX, which is how they are loaded below.
        var downloads = ctx.JSInterop.Invocations["downloadBase64File"].Select(i => Convert.FromBase64String((string)i.Arguments[0]!)).ToList();
        // Single also checks that the copy icon copied exactly once. What it copied is the
        // generated PFX password.
        var password = (string)ctx.JSInterop.Invocations["copyTextToClipboard"].Single().Arguments[0]!;

        using var cer = X509CertificateLoader.LoadCertificate(downloads[0]);
        using var pfx = X509CertificateLoader.LoadPkcs12(downloads[1], password, X509KeyStorageFlags.Exportable);
        Assert.Equal(cer.Thumbprint, pfx.Thumbprint);
        Assert.True(pfx.HasPrivateKey);
        // With the certificate not yet registered, the test fails with the unregistered message.
        // After Register, the same unchanged form succeeds.
        TestAndWait(cut, "is not registered with its app");
        Register(cer.Thumbprint);
        TestAndWait(cut, $"Connected to Exchange Online tenant {Tenant}.");
        SaveAndExpectAdded(cut, name);
    }

    [Fact]
    public async Task J5_test_reconnect_edit_default_and_delete_a_saved_instance()
    {
        var id = Guid.NewGuid();
        // The caller supplies the id, so the test knows it before the row exists.
        await Svc.CreateAsync(OnPrem(Unique("Saved")), id);
        Assert.True((await Svc.TestConnectivityAsync(id)).Success);
        var connections = app.Services.GetRequiredService<IInstanceConnectionManager>();
        await connections.ConnectAsync(id);
        Assert.True(connections.IsConnected(id));

        // Keeps the ciphertext so the edit below can be shown to leave it untouched.
        var secret = InstanceConfigJson.Read<OnPremConfig>(Row(id).ConfigJson).EncryptedPassword;
        var renamed = Unique("Renamed");
        // An empty password on update keeps the stored encrypted one. The asserts compare the
        // ciphertext and then test the connection again.
        await Svc.UpdateAsync(id, OnPrem(renamed, password: ""));
        Assert.Equal(renamed, Row(id).Name);
        Assert.Equal(secret, InstanceConfigJson.Read<OnPremConfig>(Row(id).ConfigJson).EncryptedPassword);
        Assert.True((await Svc.TestConnectivityAsync(id)).Success);

        Assert.True(await Svc.SetDefaultAsync(id));
        Assert.True(Row(id).IsDefault);

        // Puts a file in the instance's certificate folder. Deleting the instance must remove that
        // folder and drop the live connection, and a second delete returns false.
        var cert = await scope.ServiceProvider.GetRequiredService<CertificateStorageService>().SaveBytesAsync(id, "x.pfx", [1]);
        Assert.True(await Svc.DeleteAsync(id));
        Assert.False(Directory.Exists(Path.GetDirectoryName(cert)));
        Assert.Null(connections.Get(id));
        Assert.False(await Svc.DeleteAsync(id));
    }

    [Fact]
    public void J5_setup_guide_opens_from_the_online_form()
    {
        using var ctx = Page(out var cut);
        OpenOnlineForm(cut, "Guide");
        Btn(cut, "Setup instructions").Click();
        cut.Soon(() =>
        {
            Assert.Contains("Exchange Online Setup Instructions", cut.Markup);
            Assert.Contains("Exchange.ManageAsApp", cut.Markup);
        });
        // Uses the last Close button inside the guide modal, in case the modal holds more than
        // one.
        cut.FindComponent<ExchangeOnlineSetupGuideModal>().FindAll("button").Last(b => b.TextContent.Contains("Close")).Click();
        cut.Soon(() => Assert.DoesNotContain("Exchange Online Setup Instructions", cut.Markup));
    }

    [Fact]
    public void J6_harmless_mistakes_give_their_messages()
    {
        using var ctx = Page(out var cut);
        Btn(cut, "Add Instance").Click();
        // Submitting before any test is refused with the test-first message.
        cut.Soon(() => cut.Find(".modal form")).Submit();
        Expect(cut, "Test the connection successfully before saving.");
        Input(cut, "e.g. 192.168.1.10 or mail.company.com").Change(Host);
        Input(cut, @"DOMAIN\admin").Change(User);
        cut.Soon(() => cut.Find(".modal input[type=password]")).Change(Password);
        TestAndWait(cut, "Connected to Exchange Server");
        // After a good test, submitting with an empty Friendly Name hits the name check.
        cut.Find(".modal form").Submit();
        Expect(cut, "Friendly Name is required.");

        // Switching to Exchange Online without uploading a file fails the test before any
        // connection is tried.
        cut.Find(".modal select").Change("ExchangeOnline");
        Input(cut, "yourtenant.onmicrosoft.com").Change(Tenant);
        Input(cut, "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx").Change(AppId);
        Btn(cut, "Test Connection").Click();
        Expect(cut, "A certificate file is required when adding a new Exchange Online instance.");
    }

    // ---- rules

    /// <summary>The form's Test checks run in order; each row breaks the first check that fails.</summary>
    [Theory]
    [InlineData("", "", User, Password, "Exchange Server address and Username are required.")]
    [InlineData("https://exch01.fabrikam.local/PowerShell", "", "exadmin", "", "is not a valid IP address or FQDN")]
    [InlineData("10.0.0.21", "dc 01", "exadmin", "", "\"dc 01\" is not a valid IP address or FQDN")]
    [InlineData("exch01.fabrikam.local.", "", "exadmin", "", "Password is required when adding a new instance.")]
    [InlineData("exch01", "", "exadmin", Password, "Username must include the domain for WinRM")]
    [InlineData(Host, "dc02.fabrikam.local", User, Password, "Could not connect to this instance: An Active Directory error 0x51")]
    public void On_prem_test_checks_run_in_order(string host, string dc, string user, string password, string expected)
    {
        // All four fields are set even when empty, so each row runs on its own values. For
        // example, "exch01." with a trailing dot passes the address check but has no password,
        // while "exch01" with user "exadmin" has a password but no domain in the username.
        using var ctx = Page(out var cut);
        Btn(cut, "Add Instance").Click();
        Input(cut, "e.g. 192.168.1.10 or mail.company.com").Change(host);
        Input(cut, "Leave blank to detect from Exchange, or enter by yourself.").Change(dc);
        Input(cut, @"DOMAIN\admin").Change(user);
        cut.Soon(() => cut.Find(".modal input[type=password]")).Change(password);
        Btn(cut, "Test Connection").Click();
        Expect(cut, expected);
    }

    [Fact]
    public async Task Default_is_one_per_type_and_moves_to_the_oldest_when_the_default_is_deleted()
    {
        // Rows are sorted by CreatedUtc after loading, so index 0 is the oldest instance of that
        // type.
        async Task<List<ExchangeInstance>> Rows(string type)
        {
            await using var db = app.NewDb();
            return (await db.ExchangeInstances.AsNoTracking().Where(x => x.Type == type).ToListAsync()).OrderBy(x => x.CreatedUtc).ToList();
        }
        // The Exchange Online default is recorded to show that setting an on-prem default leaves
        // it unchanged.
        var onlineDefault = (await Rows("ExchangeOnline")).Single(x => x.IsDefault).Id;
        var id = Guid.NewGuid();
        await Svc.CreateAsync(OnPrem(Unique("Default"), host: "exch09.fabrikam.local"), id);
        // A new instance is not made default on creation.
        Assert.False(Row(id).IsDefault);
        Assert.True(await Svc.SetDefaultAsync(id));
        Assert.Equal(id, (await Rows("OnPrem")).Single(x => x.IsDefault).Id);
        Assert.Equal(onlineDefault, (await Rows("ExchangeOnline")).Single(x => x.IsDefault).Id);

        Assert.True(await Svc.DeleteAsync(id));
        // Once the default is deleted, the oldest remaining on-prem row becomes the default.
        Assert.Equal((await Rows("OnPrem"))[0].Id, (await Rows("OnPrem")).Single(x => x.IsDefault).Id);
        // Setting a deleted id as default returns false.
        Assert.False(await Svc.SetDefaultAsync(id));
    }

    [Fact]
    public async Task Secrets_are_stored_encrypted_and_kept_when_the_edit_leaves_them_blank()
    {
        var (pfx, thumbprint) = NewPfx("Cert#Pw");
        Register(thumbprint);
        var id = Guid.NewGuid();
        // The PFX is saved first so the request can point at its stored path.
        var path = await scope.ServiceProvider.GetRequiredService<CertificateStorageService>().SaveBytesAsync(id, "kept.pfx", pfx);
        await Svc.CreateAsync(Online(Unique("Secrets"), path, "Cert#Pw"), id);
        var stored = InstanceConfigJson.Read<ExchangeOnlineConfig>(Row(id).ConfigJson).EncryptedCertPassword;
        // The plaintext PFX password must not appear anywhere in the stored JSON.
        Assert.DoesNotContain("Cert#Pw", Row(id).ConfigJson);

        var blank = Online("Secrets edited", path, "");
        // A form test with a blank password and the instance id succeeds, so it must use the
        // stored secret.
        Assert.True((await Svc.TestFromFormAsync(blank.Name, blank, id)).Success);
        await Svc.UpdateAsync(id, blank);
        // Updating with a blank password leaves the ciphertext unchanged.
        Assert.Equal(stored, InstanceConfigJson.Read<ExchangeOnlineConfig>(Row(id).ConfigJson).EncryptedCertPassword);
        Assert.True((await Svc.TestConnectivityAsync(id)).Success);

        // A new non-blank password replaces the ciphertext. Because it does not open the PFX, the
        // saved instance's test then fails.
        await Svc.UpdateAsync(id, Online("Secrets edited", path, "other"));
        Assert.NotEqual(stored, InstanceConfigJson.Read<ExchangeOnlineConfig>(Row(id).ConfigJson).EncryptedCertPassword);
        Assert.False((await Svc.TestConnectivityAsync(id)).Success);
    }

    /// <summary>Each failure the stand-in gives ends as a failed test whose message the page turns into its sentence.</summary>
    [Theory]
    [InlineData("wrong password", "Sign-in to T was refused")]
    [InlineData("unknown host", "The Exchange server of T could not be found")]
    [InlineData("untrusted certificate", "The HTTPS certificate of the Exchange server of T is not trusted")]
    [InlineData("unknown tenant", "The tenant of T was not found")]
    [InlineData("unknown app", "The Client ID of T is not an app registration")]
    [InlineData("wrong pfx password", "The certificate password of T is wrong")]
    [InlineData("unregistered certificate", "The certificate of T is not registered with its app")]
    [InlineData("no certificate file", "The certificate file of T was not found")]
    [InlineData("undecryptable seed secret", "The stored secret of T could not be decrypted")]
    public async Task Stand_in_failures_map_to_readable_messages(string failure, string expected)
    {
        // Created once and reused by every row. Its password "right" matches the Online requests
        // below.
        var path = Path.Combine(app.DataPath, "mapping.pfx");
        if (!File.Exists(path))
            File.WriteAllBytes(path, NewPfx("right").Pfx);
        // Maps each failure name to a request that provokes it. For example, "unregistered
        // certificate" uses a valid PFX whose thumbprint is never registered. The
        // undecryptable-secret row has no request and tests the seeded HQ instance instead.
        var request = failure switch
        {
            "wrong password" => OnPrem("T", password: "wrong"),
            "unknown host" => OnPrem("T", host: "exch09.fabrikam.local"),
            "untrusted certificate" => OnPrem("T", host: "exch02.fabrikam.local", strict: true),
            "unknown tenant" => Online("T", path, "right", tenant: "nope.onmicrosoft.com"),
            "unknown app" => Online("T", path, "right", appId: Guid.NewGuid().ToString()),
            "wrong pfx password" => Online("T", path, "wrong"),
            "no certificate file" => Online("T", path + ".missing", "right"),
            "unregistered certificate" => Online("T", path, "right"),
            _ => null,
        };
        ConnectivityTestResult result;
        if (request is null)
        {
            await using var db = app.NewDb();
            result = await Svc.TestConnectivityAsync(db.ExchangeInstances.First(x => x.Name == "HQ On-Premises Exchange").Id);
        }
        else result = await Svc.TestFromFormAsync("T", request, null);
        Assert.False(result.Success);
        // The formatter receives the raw message and the name T, so each expected sentence names
        // T.
        Assert.StartsWith(expected, UserFacingMessageFormatter.ForConnectivityTestDisplay(result.Message, "T"));
    }

    [Fact]
    public void Generated_certificates_get_unique_files_in_the_instance_folder()
    {
        var id = Guid.NewGuid();
        var generator = scope.ServiceProvider.GetRequiredService<ExchangeOnlineCertificateGenerator>();
        // Generating twice for the same id must give two different files. Both live in the id
        // folder, and each PFX opens with its own password and matches its public .cer.
        var first = generator.GenerateAndSave(id, "Microsoft 365 – Production");
        var second = generator.GenerateAndSave(id, "Microsoft 365 – Production");
        Assert.NotEqual(first.PfxPath, second.PfxPath);
        Assert.All(new[] { first, second }, g =>
        {
            Assert.Equal(id.ToString("N"), Path.GetFileName(Path.GetDirectoryName(g.PfxPath)));
            using var pfx = X509CertificateLoader.LoadPkcs12FromFile(g.PfxPath, g.Password);
            Assert.Equal(X509CertificateLoader.LoadCertificate(g.PublicCerBytes).Thumbprint, pfx.Thumbprint);
        });
        // Removes the id folder so the generated files do not remain.
        Directory.Delete(Path.GetDirectoryName(first.PfxPath)!, recursive: true);
    }
}
