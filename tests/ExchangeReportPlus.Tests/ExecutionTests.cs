/*
 * Runs the report execution feature end to end against the in-process app from AppFactory, and
 * also checks the pure helpers for row shaping, CSV and PDF output, sorting and timing labels.
 * Each test object opens one DI scope. Direct service calls resolve from that scope, and so does
 * every bUnit context, through its fallback provider, which lets pages and tests see the same
 * scoped state. The Report and Instance helpers only install or create what is missing, so any
 * test can call them in any order. Tests read counts at run time because the fixture database is
 * shared across the class.
 */
using System.Management.Automation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using AngleSharp.Dom;
using Bunit;
using ExchangeReportPlus.Host.Components.Pages;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Connectivity;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Modules.DesignSystem;
using ExchangeReportPlus.Modules.Instances;
using ExchangeReportPlus.Modules.ReportsCatalog;
using ExchangeReportPlus.Modules.ReportsExecution;
using ExchangeReportPlus.Modules.ReportsExecution.Services;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Tests;

/// <summary>
/// The AppFactory fixture is shared by every test in the class. Instances, installed reports and
/// runs made by one test stay in place for the next, which is why assertions use counts such as
/// total and before instead of fixed numbers.
/// </summary>
public sealed class ExecutionTests(AppFactory app) : IClassFixture<AppFactory>, IDisposable
{
    /// <summary>
    /// Upper bound for Press and for the slower WaitForAssertion calls, whose work goes through
    /// PowerShell-backed runs or awaited handlers.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// No parameters, so the report's defaults apply. For exo-license-overview that gives 10 rows,
    /// which the sample-row test asserts at its end.
    /// </summary>
    private static readonly Dictionary<string, string> NoParams = [];
    /// <summary>
    /// Scoped services such as ToastService are shared between the test and the rendered pages.
    /// This is what lets LastToast see toasts that a page raised.
    /// </summary>
    private readonly IServiceScope scope = app.Services.CreateScope();
    /// <summary>
    /// Collects every context made by Ctx so that Dispose can release each one.
    /// </summary>
    private readonly List<BunitContext> contexts = [];

    public void Dispose()
    {
        // Contexts are disposed before the scope because they resolve services from it through the
        // fallback provider.
        contexts.ForEach(c => c.Dispose());
        scope.Dispose();
    }

    // ---- helpers
    private T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();
    private ReportExecutionService Svc => Get<ReportExecutionService>();
    /// <summary>
    /// Returns an empty string when no toast exists, so an equality assertion fails by showing a
    /// value instead of throwing.
    /// </summary>
    private string LastToast() => Get<ToastService>().Toasts.LastOrDefault()?.Text ?? "";

    /// <summary>Installs the Marketplace reports once and returns the id of the one with <paramref name="code"/>.</summary>
    private async Task<Guid> Report(string code)
    {
        var market = Get<MarketplaceService>();
        // Installs each Marketplace report that has no installed version and skips the rest, so a
        // repeat call only costs the fetch and the version lookups.
        foreach (var r in await market.FetchAvailableAsync())
            if (await market.GetInstalledVersionAsync(r.Code) is null) await market.InstallAsync(r);
        // Maps the code prefix to a catalog category: "exo-message-trace" gives ExchangeOnline and
        // "onprem-mailbox-size-report" gives OnPrem. An unknown code makes the null-forgiving
        // access throw.
        var category = code.StartsWith("exo-") ? "ExchangeOnline" : "OnPrem";
        return (await Get<ReportsCatalogService>().GetByCodeAsync(category, code))!.Id;
    }

    /// <summary>The connected test instance of that kind, added through InstancesService the first time (reports installed too).</summary>
    private async Task<Guid> Instance(bool online = false)
    {
        // Installs the reports before the instance lookup, so every path through this helper
        // leaves them installed.
        await Report("exo-license-overview");
        var svc = Get<InstancesService>();
        // The instance is found by this fixed name, so each kind is created once per fixture app
        // and reused after that.
        var name = online ? "T Fabrikam EXO" : "T Fabrikam OnPrem";
        var id = (await svc.ListAsync()).FirstOrDefault(i => i.Name == name)?.Id;
        if (id is null)
        {
            // Starts as the on-premises request. The online branch replaces it completely.
            SaveInstanceRequest request = new(name, "OnPrem", new("exch01.fabrikam.local", "", @"FABRIKAM\exadmin", "Exchange#2026", false, ""), null);
            if (online)
            {
                // Makes a throwaway self-signed RSA certificate, valid from yesterday to 30 days
                // ahead, and writes it as a password-protected PFX that the online request points
                // to.
                using var rsa = RSA.Create(2048);
                using var cert = new CertificateRequest("CN=T", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
                var path = Path.Combine(app.DataPath, "t-exo.pfx");
                File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, "Pfx#1"));
                var data = JsonNode.Parse(File.ReadAllText(app.ExchangeDataPath))!;
                // Adds the new thumbprint to the first app of the first tenant in the test's copy
                // of the Exchange data file, so the certificate used to connect appears in that
                // app's thumbprint list.
                data["Tenants"]![0]!["Apps"]![0]!["CertificateThumbprints"]!.AsArray().Add(cert.Thumbprint);
                File.WriteAllText(app.ExchangeDataPath, data.ToJsonString());
                request = new(name, "ExchangeOnline", null, new("fabrikam.onmicrosoft.com", "11111111-2222-3333-4444-555555555555", path, "Pfx#1"));
            }
            id = (await svc.CreateAsync(request, Guid.NewGuid())).Id;
        }
        var connections = Get<IInstanceConnectionManager>();
        // Connects only when not already connected. The assertion message carries the connection's
        // LastError, so a failed connect shows its reason.
        if (!connections.IsConnected(id.Value)) await connections.ConnectAsync(id.Value);
        Assert.True(connections.IsConnected(id.Value), connections.Get(id.Value)?.LastError);
        return id.Value;
    }

    /// <summary>A copy of an installed report under a new id and code, changed by <paramref name="change"/>.</summary>
    private async Task<ReportDefinition> CopyReport(string code, Action<ReportDefinition>? change = null)
    {
        var sourceId = await Report(code);
        await using var db = app.NewDb();
        // Reading with AsNoTracking gives a detached entity. Setting a new Id and a code of "t-"
        // plus 32 hex digits then lets Add insert it as a separate row beside its source.
        var copy = await db.ReportDefinitions.AsNoTracking().SingleAsync(r => r.Id == sourceId);
        copy.Id = Guid.NewGuid();
        copy.Code = $"t-{Guid.NewGuid():N}";
        // The change runs before the save, so a tampered field is the one stored and later read by
        // the run.
        change?.Invoke(copy);
        db.ReportDefinitions.Add(copy);
        await db.SaveChangesAsync();
        return copy;
    }

    private BunitContext Ctx()
    {
        var ctx = new BunitContext();
        // Loose mode lets components call JS functions such as downloadBase64File without setups.
        // The calls are still recorded, and Download reads them.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Any service the bUnit context lacks is taken from the shared test scope.
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        contexts.Add(ctx);
        return ctx;
    }

    /// <summary>Opens the report page, expands the parameters and picks <paramref name="instance"/>.</summary>
    private IRenderedComponent<ReportRunner> Open(string category, string code, Guid? instance, BunitContext? ctx = null)
    {
        // The page takes the short categories "onprem" and "exo", not the catalog names that
        // Report uses.
        var cut = (ctx ?? Ctx()).Render<ReportRunner>(p => p.Add(x => x.Category, category).Add(x => x.Code, code));
        cut.Soon(() => cut.Find(".erp-report-collapse-header")).Click();
        // Waits for the open icon so the parameter section, and its instance select, are rendered
        // before anything is picked.
        cut.Soon(() => cut.Find(".erp-report-collapse-icon--open"));
        // With a null instance the page keeps its own default selection, as in J1's message-trace
        // page.
        if (instance is { } id) cut.Soon(() => cut.Find("select")).Change(id.ToString());
        return cut;
    }

    /// <summary>
    /// Matches the trimmed text exactly, so "Save Result" and "Saved" find different buttons.
    /// </summary>
    private static IElement Btn<T>(IRenderedComponent<T> cut, string text) where T : IComponent => cut.Soon(() => cut.FindAll("button").First(b => b.TextContent.Trim() == text));

    /// <summary>Clicks and waits for the handler to end: the run, or the export's JS call, comes after awaited work.</summary>
    private static void Press(IElement button) => Assert.True(button.ClickAsync(new()).Wait(Wait));

    /// <summary>
    /// Press waits for the handler first, and then the expected text must show in the markup.
    /// Passing "row(s)" accepts any row count.
    /// </summary>
    private static void Generate<T>(IRenderedComponent<T> cut, string expected) where T : IComponent
    {
        Press(Btn(cut, "Generate Report"));
        cut.Soon(() => Assert.Contains(expected, cut.Markup));
    }

    /// <summary>
    /// Joins the text of all nodes and collapses runs of spaces and line breaks into single spaces,
    /// so phrases split across elements or lines still match.
    /// </summary>
    private static string Txt<T>(IRenderedComponent<T> cut) where T : IComponent
        => string.Join(" ", string.Concat(cut.Nodes.Select(n => n.TextContent)).Split((char[])[' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Reads the trimmed text of the cell at index in each body row. Index 0 is the first column.
    /// </summary>
    private static List<string> Column<T>(IRenderedComponent<T> cut, int index) where T : IComponent => cut.FindAll("table tbody tr").Select(r => r.Children[index].TextContent.Trim()).ToList();
    /// <summary>
    /// Reads the latest downloadBase64File call. As the tests use them, argument 0 is the base64
    /// content, 1 the file name and 2 the MIME type.
    /// </summary>
    private static string Download(BunitContext ctx, int arg = 0) => ctx.JSInterop.Invocations["downloadBase64File"].Last().Arguments[arg]!.ToString()!;

    // ---- jobs

    [Fact]
    public async Task J1_open_both_report_kinds()
    {
        var onprem = await Instance();
        var cut = Open("onprem", "onprem-mailbox-size-report", onprem);
        cut.Soon(() =>
        {
            Assert.Contains("Mailbox Size Report", cut.Markup);
            Assert.Contains("Size, item count and last logon of each mailbox.", cut.Markup);
            Assert.Contains("Connected — reports enabled.", cut.Markup);
            Assert.Contains("Available columns", cut.Markup);
        });

        var exo = Open("exo", "exo-message-trace", null);
        exo.Soon(() =>
        {
            var dates = exo.FindAll("input[type=date]").Select(d => d.GetAttribute("value")).ToList();
            // The date range defaults to yesterday through today.
            Assert.Equal([DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), DateTime.Today.ToString("yyyy-MM-dd")], dates);
            Assert.Contains("Message Trace", exo.Markup);
        });
    }

    [Fact]
    public async Task J2_generate_grid_search_sort_page_and_audit()
    {
        var onprem = await Instance();
        // The expected row count is the number of mailboxes in the first OnPrem entry of the test
        // data copy.
        var mailboxes = JsonNode.Parse(File.ReadAllText(app.ExchangeDataPath))!["OnPrem"]![0]!["Mailboxes"]!.AsArray().Count;
        var cut = Open("onprem", "onprem-mailbox-size-report", onprem);
        Generate(cut, $"{mailboxes} row(s)");
        Assert.Contains("Total", cut.Find(".card-label small").TextContent);

        cut.Find("input[placeholder='Search results…']").Input("Finance Shared");
        cut.Soon(() => Assert.Contains($"1 of {mailboxes} row(s)", cut.Markup));
        cut.Find("input[placeholder='Search results…']").Input("");
        cut.FindAll("th").First(t => t.TextContent.Contains("Total Size")).Click();
        cut.Soon(() =>
        {
            // A size cell such as "1 KB (1,024 bytes)" is cut between '(' and " bytes", and its
            // commas are removed, which gives 1024. After one header click the values must be in
            // ascending order.
            var bytes = Column(cut, 4).Select(s => long.Parse(s[(s.IndexOf('(') + 1)..s.IndexOf(" bytes")].Replace(",", ""))).ToList();
            Assert.Equal(mailboxes, bytes.Count); // the search is cleared (one page)
            Assert.Equal(bytes.Order(), bytes);
        });

        // The first number input is the row limit. Setting it to 5 caps the next run at 5 rows.
        cut.FindAll("input[type=number]")[0].Change("5");
        Generate(cut, "5 row(s)");
        await using var db = app.NewDb();
        // Each run should leave a ReportRun audit entry named after the report.
        Assert.True(await db.ApplicationAuditLogs.AnyAsync(a => a.Action == "ReportRun" && a.Resource == "Mailbox Size Report"));

        var trace = Open("exo", "exo-message-trace", await Instance(online: true));
        // Nine days back stays inside the 10-day limit and returns enough rows to fill one 25-row
        // page.
        trace.FindAll("input[type=date]")[0].Change(DateTime.Today.AddDays(-9).ToString("yyyy-MM-dd"));
        Generate(trace, "row(s)");
        trace.Soon(() =>
        {
            Assert.Equal(25, trace.FindAll("table tbody tr").Count);
            Assert.Contains("Showing 1–25 of", Txt(trace));
        });
    }

    [Fact]
    public async Task J3_page_checks()
    {
        var onprem = await Instance();
        var hq = (await Get<InstancesService>().ListAsync()).First(i => i.Name == "HQ On-Premises Exchange").Id;
        // The HQ instance stays not connected after ConnectAsync, so the page blocks generation.
        await Get<IInstanceConnectionManager>().ConnectAsync(hq);
        var cut = Open("onprem", "onprem-mailbox-size-report", hq);
        cut.Soon(() =>
        {
            Assert.Contains("Not connected.", cut.Markup);
            Assert.True(cut.FindAll("button").First(b => b.TextContent.Contains("Waiting for connection")).HasAttribute("disabled"));
        });

        cut.Find("select").Change(onprem.ToString());
        // The second collapsible section is the column picker. Every checked box is cleared so
        // that no columns are selected.
        cut.FindAll(".erp-report-collapse-header")[1].Click();
        cut.Soon(() => cut.Find("input[type=checkbox][checked]"));
        while (cut.FindAll("input[type=checkbox][checked]").FirstOrDefault() is { } box) box.Change(false);
        Generate(cut, "Select at least one column.");
        // Reset restores the defaults. Then a blank limit fails the page's required check, while
        // -1 passes it and is rejected by PowerShell parameter validation.
        Btn(cut, "Reset to defaults").Click();
        cut.FindAll("input[type=number]")[0].Change("");
        Generate(cut, "Required: Maximum mailboxes");
        cut.FindAll("input[type=number]")[0].Change("-1");
        Generate(cut, "Execution Failed");
        Assert.Contains("Cannot validate argument on parameter", cut.Markup);

        var trace = Open("exo", "exo-message-trace", await Instance(online: true));
        // Eleven days exceeds the 10-day limit, so only the toast appears. A plain Click is used
        // because no run follows.
        trace.FindAll("input[type=date]")[0].Change(DateTime.Today.AddDays(-11).ToString("yyyy-MM-dd"));
        Btn(trace, "Generate Report").Click();
        trace.WaitForAssertion(() => Assert.Equal("Exchange Online message trace allows a maximum of 10 days per query. Please narrow the date range.", LastToast()));
    }

    [Fact]
    public async Task J4_save_export_and_history()
    {
        var ctx = Ctx();
        var cut = Open("onprem", "onprem-distribution-group-members", await Instance(), ctx);
        Generate(cut, "row(s)");
        var rows = cut.FindAll("table tbody tr").Count;
        // Saving turns the button into "Saved", and clicking that button unsaves the result.
        Btn(cut, "Save Result").Click();
        cut.WaitForAssertion(() => Assert.Equal("Result saved — visible in History.", LastToast()));
        Btn(cut, "Saved").Click();
        cut.WaitForAssertion(() => Assert.Equal("Result unsaved.", LastToast()));

        Press(Btn(cut, "Export CSV"));
        // The CSV is split on CRLF, so it should have one header line plus one line per grid row.
        var csv = Encoding.UTF8.GetString(Convert.FromBase64String(Download(ctx))).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(rows + 1, csv.Length);
        // Each address in the grid's third column must appear in some CSV line.
        Assert.All(Column(cut, 2), email => Assert.Contains(csv, line => line.Contains(email)));
        Press(Btn(cut, "Export PDF"));
        // The PDF content must begin with the %PDF signature and be sent as application/pdf.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String(Download(ctx)))[..4]);
        Assert.Equal("application/pdf", Download(ctx, 2));

        // A second run adds another entry to History, so there is a result to load, export and
        // delete.
        Generate(cut, "row(s)");
        var reportId = await Report("onprem-distribution-group-members");
        var before = await Svc.CountForReportAsync(reportId);
        cut.FindAll("button").First(b => b.TextContent.Contains("History")).Click();
        cut.Soon(() => cut.FindAll(".modal button[title='Load this result']").Last()).Click();
        cut.Soon(() => Assert.StartsWith("Loaded result from", LastToast()));
        cut.FindAll("button").First(b => b.TextContent.Contains("History")).Click();
        Press(cut.Soon(() => cut.FindAll(".modal button[title='Export CSV']")[0]));
        Assert.EndsWith(".csv", Download(ctx, 1));
        // Deleting the first entry must lower both the modal's row count and the service count by
        // one.
        cut.FindAll(".modal button[title='Delete']")[0].Click();
        cut.WaitForAssertion(() => Assert.Equal(before - 1, cut.FindAll(".modal tbody tr").Count));
        Assert.Equal(before - 1, await Svc.CountForReportAsync(reportId));
    }

    [Fact]
    public async Task J5_star_and_recently_viewed()
    {
        var id = await Report("onprem-mailbox-size-report");
        var cut = Open("onprem", "onprem-mailbox-size-report", await Instance());
        cut.Find("button[title='Add to favorites']").Click();
        cut.WaitForAssertion(() => Assert.Equal("Added to favorites.", LastToast()));
        var nav = await Get<IReportNavigationService>().LoadAsync();
        Assert.Contains(nav.Favorites, r => r.Id == id);
        // Opening the page records a view, so this report is first in RecentlyViewed.
        Assert.Equal(id, nav.RecentlyViewed[0].Id);
        cut.Soon(() => cut.Find("button[title='Remove from favorites']")).Click();
        cut.WaitForAssertion(() => Assert.Equal("Removed from favorites.", LastToast()));
        Assert.False(await Get<IReportNavigationService>().IsFavoriteAsync(id));
    }

    [Fact]
    public async Task J6_results_list_filter_view_export_delete_and_uninstalled()
    {
        var onprem = await Instance();
        var sample = await Report("exo-license-overview");
        // Twenty-one runs make more than one 20-row page, whatever runs exist already.
        for (var i = 0; i < 21; i++) await Svc.RunAsync(sample, onprem, NoParams);
        var total = await Svc.CountAsync();
        // ListAsync takes a page number and a page size and returns the newest run first.
        var newest = (await Svc.ListAsync(1, 1))[0];
        var ctx = Ctx();
        var cut = ctx.Render<Results>();
        cut.WaitForAssertion(() => Assert.Contains($"Showing 1–20 of {total}", Txt(cut)), Wait);
        Assert.Equal(newest.ReportName, Column(cut, 0)[0]);

        cut.Find("input[placeholder='Filter by report...']").Input("Mailbox");
        Btn(cut, "Search").Click();
        cut.Soon(() => Assert.All(Column(cut, 0), name => Assert.Contains("Mailbox", name)));
        Btn(cut, "Reset").Click();
        cut.Soon(() => Assert.Contains($"Showing 1–20 of {total}", Txt(cut)));

        // The first row is the newest run, so its view modal shows RowCount rows.
        cut.FindAll("button[title='View Results']")[0].Click();
        cut.Soon(() => Assert.Equal(newest.RowCount, cut.FindAll(".modal tbody tr").Count));
        Press(cut.FindAll("button[title='Export CSV']")[0]);
        Assert.StartsWith("License_Overview_", Download(ctx, 1));
        cut.FindAll("button[title='Delete']")[0].Click();
        cut.Soon(() => Assert.Contains("Delete this execution record?", cut.Markup));
        // Picks the modal's confirm button, not the row's Delete button.
        cut.FindAll(".modal button").Last(b => b.TextContent.Trim() == "Delete").Click();
        cut.WaitForAssertion(() => Assert.Contains($"{total - 1} record(s)", cut.Markup));
        Assert.Null(await Svc.GetByIdAsync(newest.Id));

        var market = Get<MarketplaceService>();
        var dto = (await market.FetchAvailableAsync()).Single(r => r.Code == "exo-license-overview");
        // After the uninstall, the first row's buttons are all disabled. The finally block
        // reinstalls the report for the tests that follow.
        await market.UninstallAsync(dto);
        try
        {
            var after = Ctx().Render<Results>();
            after.WaitForAssertion(() => Assert.Contains("[Uninstalled]", after.Markup), Wait);
            Assert.All(after.FindAll("tbody tr")[0].QuerySelectorAll("button"), b => Assert.True(b.HasAttribute("disabled")));
        }
        finally { await market.InstallAsync(dto); }
    }

    [Fact]
    public async Task J7_free_tier_refuses_an_eleventh_report_after_the_demo()
    {
        var onprem = await Instance();
        var recorded = await Report("exo-license-overview");
        await Svc.RunAsync(recorded, onprem, NoParams);
        var eleventh = await CopyReport("exo-license-overview");
        var gate = Get<IReportLicenseGate>();
        // Records demo attempts with random ids until the unique report count reaches 10.
        for (var n = (await gate.GetStatusAsync()).UniqueReportCount; n < 10; n++) await gate.RecordDemoAttemptAsync(Guid.NewGuid());
        await using var db = app.NewDb();
        var activated = await db.AppPreferences.SingleAsync(p => p.Key == "DevLicenseActivatedUtc");
        var original = activated.Value;
        // Moves the activation time 40 days back so the demo period counts as ended. The finally
        // block restores the stored value.
        activated.Value = DateTimeOffset.UtcNow.AddDays(-40).ToString("O");
        await db.SaveChangesAsync();
        try
        {
            var cut = Open("exo", eleventh.Code, null);
            cut.WaitForAssertion(() => Assert.Contains("The demo period has ended. Free access is limited to 10 reports.", cut.Markup), Wait);
            // The eleventh report is refused and leaves no run. A report that was already recorded
            // still completes.
            await Assert.ThrowsAsync<ReportLicenseException>(() => Svc.RunAsync(eleventh.Id, onprem, NoParams));
            Assert.Equal(0, await Svc.CountForReportAsync(eleventh.Id));
            Assert.Equal("Completed", (await Svc.RunAsync(recorded, onprem, NoParams)).Status);
        }
        finally
        {
            activated.Value = original;
            await db.SaveChangesAsync();
        }
    }

    // ---- rules

    [Theory]
    [InlineData("ciphertext")]
    [InlineData("signature")]
    [InlineData("hash")]
    public async Task A_tampered_sealed_script_is_not_run(string part)
    {
        // Swaps the character at index 10, turning 'A' into 'B' and any other character into 'A'.
        // The string must have at least 11 characters.
        static string Flip(string s) => s[..10] + (s[10] == 'A' ? 'B' : 'A') + s[11..];
        var report = await CopyReport("onprem-mailbox-size-report", r =>
        {
            if (part == "ciphertext") r.ScriptCiphertext = Flip(r.ScriptCiphertext);
            if (part == "signature") r.ScriptSignature = Flip(r.ScriptSignature);
            if (part == "hash") r.ScriptHash = Convert.ToHexStringLower(SHA256.HashData("x"u8));
        });
        var run = await Svc.RunAsync(report.Id, await Instance(), NoParams);
        Assert.Equal("Failed", run.Status);
        Assert.Equal("The report script failed verification and was not run.", run.ErrorMessage);
        // The timing has no Script entry, so the script stage never started.
        Assert.DoesNotContain("Script", run.TimingJson);
    }

    [Fact]
    public void Script_output_becomes_rows_and_selection_keeps_byte_companions()
    {
        var item = new PSObject();
        item.Properties.Add(new PSNoteProperty("Name", "Ann"));
        item.Properties.Add(new PSNoteProperty("Count", 3));
        item.Properties.Add(new PSNoteProperty("Active", true));
        item.Properties.Add(new PSNoteProperty("When", new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc)));
        item.Properties.Add(new PSNoteProperty("Members", new object[] { "a", PSObject.AsPSObject(2) }));
        item.Properties.Add(new PSNoteProperty("Manager", null));
        item.Properties.Add(new PSNoteProperty("Size", "1 KB (1,024 bytes)"));
        item.Properties.Add(new PSNoteProperty("SizeBytes", 1024L));
        // Property lookup on the row ignores case, as row["name"] shows. Dates become round-trip
        // UTC text, arrays are joined with ", ", and a null property stays null.
        var row = ReportRowShaper.FromOutput([item, null])[0];
        Assert.Equal(new object?[] { "Ann", 3, true, "2026-05-01T08:00:00.0000000Z", "a, 2", null },
            new[] { row["name"], row["Count"], row["Active"], row["When"], row["Members"], row["Manager"] });
        // Selecting "name, Size" keeps Name and Size with their original casing, plus the
        // SizeBytes companion.
        Assert.Equal(["Name", "Size", "SizeBytes"], ReportRowShaper.KeepSelected([row], "name, Size")[0].Keys);
    }

    [Fact]
    public void Csv_quotes_and_pdf_needs_rows()
    {
        var run = new ReportExecutionDto { ResultJson = """[{"A":"x,y","B":"say \"hi\"","C":null,"D":"l1\nl2","E":5,"F":true}]""" };
        // Fields that contain a comma, a quote or a newline are quoted, and inner quotes are
        // doubled. A null becomes an empty field, true is written as True, and each line ends with
        // CRLF.
        Assert.Equal("A,B,C,D,E,F\r\n\"x,y\",\"say \"\"hi\"\"\",,\"l1\nl2\",5,True\r\n", ReportExecutionService.ToCsv(run, []));
        // A column list picks and orders fields regardless of case, but the header uses the given
        // spelling, so "a" selects A.
        Assert.Equal("E,a\r\n5,\"x,y\"\r\n", ReportExecutionService.ToCsv(run, ["E", "a"]));
        // An empty run gives no PDF bytes, and invalid ResultJson gives no rows.
        Assert.Empty(ReportExecutionService.ToPdf(new ReportExecutionDto(), null, "T"));
        Assert.Empty(new ReportExecutionDto { ResultJson = "not json" }.GetRows());
    }

    [Fact]
    public async Task A_report_without_script_runs_on_typed_sample_rows_capped_by_MaxResults()
    {
        var id = await Report("exo-license-overview");
        // MaxResults of 3 caps the sample rows. SelectedColumns fixes the row keys and their
        // order.
        var run = await Svc.RunAsync(id, await Instance(), new Dictionary<string, string> { ["MaxResults"] = "3", ["SelectedColumns"] = "DisplayName,IsLicensed,AssignedDate" });
        var rows = run.GetRows();
        Assert.Equal(("Completed", 3, 3), (run.Status, run.RowCount, rows.Count));
        Assert.Equal(["DisplayName", "IsLicensed", "AssignedDate"], rows[0].Keys);
        Assert.Equal(("Display Name 1", "True"), (rows[0]["displayname"].GetString(), rows[0]["IsLicensed"].ToString()));
        Assert.True(DateTime.TryParse(rows[0]["AssignedDate"].GetString(), out _));
        Assert.Equal(10, (await Svc.RunAsync(id, await Instance(), NoParams)).RowCount);
    }

    [Fact]
    public void Number_columns_sort_whole_and_fractional_values_by_magnitude()
    {
        var rows = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, System.Text.Json.JsonElement>>>("""[{"N":10},{"N":2.5},{"N":3},{"N":1}]""")!;
        string Sorted(bool ascending) => string.Join(" ", ReportGridSortHelper.SortRows(rows, "N", ascending, new ColumnDefinition { Field = "N", Type = "number" }).Select(r => r["N"]));
        // Values sort by number, not by text. A text sort would give "1 10 2.5 3".
        Assert.Equal(("1 2.5 3 10", "10 3 2.5 1"), (Sorted(true), Sorted(false)));
    }

    [Theory]
    [InlineData(850, "", "850 ms", false, "")]
    [InlineData(2400, """{"Verify":12,"Script":1800}""", "2.4 s", true, "Verify 12 ms · Script 1.8 s")]
    [InlineData(65_000, "bad", "1 m 05 s", false, "")]
    public void Duration_and_timing_labels(long ms, string timing, string duration, bool hasBreakdown, string breakdown)
    {
        // For example, 850 gives "850 ms", 2400 gives "2.4 s" and 65000 gives "1 m 05 s". The
        // breakdown appears only when the timing JSON is valid.
        var run = new ReportExecutionDto { DurationMs = ms, TimingJson = timing };
        Assert.Equal((duration, hasBreakdown, breakdown, "Total " + duration),
            (run.DurationLabel, run.HasTimingBreakdown, run.TimingBreakdownLabel, run.TimingTotalLabel));
    }

    [Fact]
    public async Task Runs_are_listed_newest_first_across_pages_and_record_the_free_tier_report()
    {
        var report = await CopyReport("exo-license-overview");
        var onprem = await Instance();
        var ids = new List<Guid>();
        for (var i = 0; i < 3; i++) ids.Add((await Svc.RunAsync(report.Id, onprem, NoParams)).Id);
        // Reversing puts the ids newest first. Page 1 of size 2 holds the two newest runs, and
        // page 2 holds the oldest.
        ids.Reverse();
        Assert.Equal(ids.Take(2), (await Svc.ListAsync(1, 2)).Select(r => r.Id));
        Assert.Equal(ids[2], (await Svc.ListAsync(2, 2))[0].Id);
        Assert.Equal(ids, (await Svc.ListForReportAsync(report.Id)).Select(r => r.Id));
        // Running the copied report adds its id to the license gate's used reports.
        Assert.Contains(report.Id, (await Get<IReportLicenseGate>().GetStatusAsync()).UsedReportIds);
    }
}
