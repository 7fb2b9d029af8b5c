/*
 * Tests the report marketplace: listing the registry's reports, installing, updating and
 * uninstalling them through MarketplaceService and the Marketplace page, and the registry client's
 * token handling. Each test instance holds a scope, and the rendered page falls back to it; Toasts
 * reads ToastService from that same scope. Database state is checked through fresh contexts from
 * app.NewDb with tracking off, so the asserts see what was saved. Reports are fetched from the
 * registry by code. Install and uninstall are checked through audit rows looked up by action and
 * report name.
 */
using AngleSharp.Dom;
using Bunit;
using ExchangeReportPlus.Host.Components.Pages;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Modules.DesignSystem;
using ExchangeReportPlus.Modules.ReportsCatalog;
using ExchangeReportPlus.Modules.ReportsExecution;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Tests;

public sealed class MarketplaceTests(AppFactory app) : IClassFixture<AppFactory>, IDisposable
{
    private readonly IServiceScope scope = app.Services.CreateScope();
    /// <summary>
    /// Taken when the test instance is built, so a timestamp at or after it was written during this
    /// test.
    /// </summary>
    private readonly DateTimeOffset started = DateTimeOffset.UtcNow;
    private T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();
    private MarketplaceService Svc => Get<MarketplaceService>();

    public void Dispose() => scope.Dispose();

    /// <summary>
    /// Calls the registry each time, so a second call sees a changed download count. Single throws
    /// if the code is missing or listed twice.
    /// </summary>
    private async Task<RegistryReportDto> Report(string code) => (await Svc.FetchAvailableAsync()).Single(r => r.Code == code);

    /// <summary>
    /// A new context without tracking on each call returns the row as currently saved.
    /// </summary>
    private ReportDefinition Row(string code)
    {
        using var db = app.NewDb();
        return db.ReportDefinitions.AsNoTracking().Single(r => r.Code == code);
    }

    /// <summary>
    /// Overwrites the installed version and, when given, the creation stamp; null keeps the stored
    /// stamp.
    /// </summary>
    private async Task SetRow(string code, string version, DateTimeOffset? created = null)
    {
        await using var db = app.NewDb();
        var row = await db.ReportDefinitions.SingleAsync(r => r.Code == code);
        row.Version = version;
        row.CreatedUtc = created ?? row.CreatedUtc;
        await db.SaveChangesAsync();
    }

    private List<ApplicationAuditLog> Audit(string action, string resource)
    {
        using var db = app.NewDb();
        return db.ApplicationAuditLogs.AsNoTracking().Where(a => a.Action == action && a.Resource == resource).ToList();
    }

    /// <summary>
    /// Renders the page and waits until it shows either a report count or the unreachable message,
    /// so callers start from a loaded page. The out parameter is copied to c because a lambda
    /// cannot capture an out parameter.
    /// </summary>
    private BunitContext Page(out IRenderedComponent<Marketplace> cut)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        cut = ctx.Render<Marketplace>();
        var c = cut;
        cut.WaitForAssertion(() => Assert.Matches("report\\(s\\) found|Registry Unreachable", c.Markup), Waits.Timeout);
        return ctx;
    }

    /// <summary>
    /// The last card in document order whose text contains the name.
    /// </summary>
    private static IElement Card(IRenderedComponent<Marketplace> cut, string name) =>
        cut.FindAll(".card").Last(c => c.TextContent.Contains(name));

    /// <summary>
    /// Open is a link, so links are searched as well as buttons; the trimmed text must match
    /// exactly.
    /// </summary>
    private static IElement Button(IElement card, string text) =>
        card.QuerySelectorAll("button, a").First(b => b.TextContent.Trim() == text);

    /// <summary>
    /// The digits before "report(s) found", e.g. "2" from "2 report(s) found"; empty when that text
    /// is absent.
    /// </summary>
    private static string Found(IRenderedComponent<Marketplace> cut) =>
        System.Text.RegularExpressions.Regex.Match(cut.Markup, @"(\d+) report\(s\) found").Groups[1].Value;

    /// <summary>
    /// Toast texts are joined with "|" so a single Contains checks them all.
    /// </summary>
    private string Toasts() => string.Join("|", Get<ToastService>().Toasts.Select(t => t.Text));

    [Fact]
    public async Task Marketplace_lists_the_registry_reports_and_filters_them()
    {
        var all = await Svc.FetchAvailableAsync();
        using var ctx = Page(out var cut);
        // The page's count is checked against a direct fetch of the registry.
        Assert.Equal(all.Count.ToString(), Found(cut));
        var card = Card(cut, "Message Trace");
        Assert.Contains("Exchange Online", card.TextContent);
        Assert.Contains("Mail Flow", card.TextContent);
        Assert.Contains("downloads", card.TextContent);
        Assert.Contains("Exchange Server", Card(cut, "Distribution Group Members").TextContent);

        // Searching "mailbox" narrows the list to two. Clearing the search and picking
        // ExchangeOnline in the first select leaves that category's count. Refresh after clearing
        // the category returns to the full list.
        cut.Find("input[placeholder='Search report...']").Input("mailbox");
        cut.Soon(() => Assert.Equal("2", Found(cut)));
        cut.Find("input[placeholder='Search report...']").Input("");
        cut.FindAll("select")[0].Change("ExchangeOnline");
        cut.Soon(() => Assert.Equal(all.Count(r => r.Category == "ExchangeOnline").ToString(), Found(cut)));
        cut.FindAll("select")[0].Change("");
        cut.FindAll("button").First(b => b.TextContent.Trim() == "Refresh").Click();
        cut.WaitForAssertion(() => Assert.Equal(all.Count.ToString(), Found(cut)));
    }

    [Fact]
    public async Task Install_shows_the_toast_and_dates_lists_the_report_audits_it_and_counts_the_download()
    {
        // The count before install is kept for comparison with the registry afterwards; installing
        // adds one download there.
        var before = await Report("onprem-mailbox-size-report");
        using var ctx = Page(out var cut);
        Button(Card(cut, before.Name), "Install").Click();
        // Once installed, the card shows its install date. The navigation then lists the report,
        // one audit row names it, and the stored row keeps the registry Id.
        cut.WaitForAssertion(() => Assert.Contains("Installed on", Card(cut, before.Name).TextContent));
        Assert.Contains($"\"{before.Name}\" installed successfully. It will appear in the navigation menu.", Toasts());
        Assert.Contains((await Get<IReportNavigationService>().LoadAsync()).AvailableReports, r => r.Code == before.Code);
        Assert.Single(Audit("ReportInstalled", before.Name));
        Assert.Equal(before.Id, Row(before.Code).Id);
        Assert.Equal(before.DownloadCount + 1, (await Report(before.Code)).DownloadCount);
    }

    [Fact]
    public async Task Update_installs_the_newer_version_keeping_the_first_install_date()
    {
        // The report is installed, then set back to 0.1.0 with a first install three days ago, so
        // the registry version counts as newer.
        var report = await Report("exo-mailbox-size-report");
        await Svc.InstallAsync(report);
        var firstInstall = DateTimeOffset.UtcNow.AddDays(-3);
        await SetRow(report.Code, "0.1.0", firstInstall);
        using var ctx = Page(out var cut);
        // The second select filters the page to updatable cards.
        cut.FindAll("select")[1].Change("update");
        cut.Soon(() => Assert.Contains($"Update v{report.Version}", Card(cut, report.Name).TextContent));
        Button(Card(cut, report.Name), "Update").Click();
        // After Update the stored version matches the registry. The creation stamp stays within a
        // second of the first install while UpdatedUtc moves into this test, and the timestamps
        // looked up by code match the row.
        cut.WaitForAssertion(() => Assert.Equal(report.Version, Row(report.Code).Version));
        var row = Row(report.Code);
        Assert.Equal(firstInstall, row.CreatedUtc, TimeSpan.FromSeconds(1));
        Assert.True(row.UpdatedUtc >= started);
        Assert.NotEmpty(Audit("ReportUpdated", report.Name));
        Assert.Equal((row.CreatedUtc, row.UpdatedUtc), (await Svc.GetInstalledTimestampsByCodeAsync())[report.Code]);
    }

    [Theory]
    [InlineData("2.0.0", true)]
    [InlineData("2.0.1", false)]
    [InlineData("10.0.0", false)] // numeric, not ordinal
    [InlineData("", false)]
    public async Task Open_links_to_the_report_page_unless_the_registry_version_is_newer(string installed, bool update)
    {
        // The registry version is pinned to 2.0.1. An installed 2.0.0 is older and offers an
        // update; 2.0.1 and 10.0.0 open the report; an empty version offers no update.
        var report = await Report("exo-message-trace");
        Assert.Equal("2.0.1", report.Version);
        await Svc.InstallAsync(report);
        await SetRow(report.Code, installed);
        using var ctx = Page(out var cut);
        var card = Card(cut, report.Name);
        Assert.Equal(update, card.TextContent.Contains("Update v2.0.1"));
        // Without an update, the card's Open link points at the report page under /reports/exo.
        if (!update)
            Assert.Equal("/reports/exo/exo-message-trace", Button(card, "Open").GetAttribute("href"));
    }

    [Fact]
    public async Task Uninstall_asks_first_then_hides_the_report_and_keeps_its_past_runs()
    {
        var report = await Report("onprem-distribution-group-members");
        await Svc.InstallAsync(report);
        await using (var db = app.NewDb())
        {
            // A completed run is saved before uninstalling, to check that runs outlive the
            // install.
            db.ReportExecutions.Add(new ReportExecution { Id = Guid.NewGuid(), ReportDefinitionId = report.Id, ReportName = report.Name,
                Status = "Completed", StartedUtc = DateTimeOffset.UtcNow, CompletedUtc = DateTimeOffset.UtcNow });
            await db.SaveChangesAsync();
        }
        using var ctx = Page(out var cut);
        // Uninstall opens a confirmation first, and only "Yes, uninstall" removes the report.
        // After that a toast names the report and its card offers Install again.
        Button(Card(cut, report.Name), "Uninstall").Click();
        cut.Soon(() => Assert.Contains("Uninstall report?", cut.Markup));
        cut.Soon(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Yes, uninstall")).Click();
        cut.Soon(() =>
        {
            Assert.Contains($"\"{report.Name}\" was uninstalled from this Host.", Toasts());
            Assert.Contains("Install", Card(cut, report.Name).TextContent);
        });
        // The report leaves the navigation, but its run is still listed, flagged as no longer
        // installed on the host.
        Assert.DoesNotContain((await Get<IReportNavigationService>().LoadAsync()).AvailableReports, r => r.Code == report.Code);
        Assert.False(Assert.Single(await Get<ReportExecutionService>().ListForReportAsync(report.Id)).ReportInstalledOnHost);
        Assert.NotEmpty(Audit("ReportUninstalled", report.Name));
    }

    [Fact]
    public async Task Unreachable_registry_shows_the_card_records_the_error_and_try_again_recovers()
    {
        await using (var db = app.NewDb())
        {
            // The override points the registry at an address the test expects to fail, so loading
            // the list fails.
            db.AppPreferences.Add(new AppPreference { Key = "RegistryUrlOverride", Value = "http://127.0.0.1:9" });
            await db.SaveChangesAsync();
        }
        try
        {
            using var ctx = Page(out var cut);
            Assert.Contains("Registry Unreachable", cut.Markup);
            // The product still counts as configured, and the failure is logged under
            // Marketplace.LoadReports with the address in its message.
            Assert.True(Svc.ProductIsConfigured);
            await using (var db = app.NewDb())
                Assert.True(await db.ApplicationErrorLogs.AnyAsync(e => e.Operation == "Marketplace.LoadReports" && e.Message.Contains("127.0.0.1:9")));
            // The override is dropped before Try Again, so the retry loads the list and a count
            // appears.
            await using (var db = app.NewDb())
                await db.AppPreferences.Where(p => p.Key == "RegistryUrlOverride").ExecuteDeleteAsync();
            cut.FindAll("button").First(b => b.TextContent.Contains("Try Again")).Click();
            cut.WaitForAssertion(() => Assert.NotEqual("", Found(cut)));
        }
        finally
        {
            // Runs on every path, so a failed assert does not leave the override behind for later
            // tests.
            await using var db = app.NewDb();
            await db.AppPreferences.Where(p => p.Key == "RegistryUrlOverride").ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Uninstall_keeps_the_row_and_a_reinstall_is_a_new_install_of_the_same_report()
    {
        // Uninstall marks the row as removed but keeps it. The installed version, the timestamps
        // and the catalog then treat the report as absent, and a second uninstall throws
        // InvalidOperationException.
        var report = await Report("exo-license-overview");
        await Svc.InstallAsync(report);
        await Svc.UninstallAsync(report);
        var removed = Row(report.Code);
        Assert.NotNull(removed.HostMarketplaceRemovedUtc);
        Assert.Null(await Svc.GetInstalledVersionAsync(report.Code));
        Assert.False((await Svc.GetInstalledTimestampsByCodeAsync()).ContainsKey(report.Code));
        Assert.Null(await Get<ReportsCatalogService>().GetByIdAsync(report.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Svc.UninstallAsync(report));

        // A reinstall reuses the same row and Id and clears the removal stamp. CreatedUtc starts
        // anew, no earlier than the removal, and one more install audit row is written.
        var installs = Audit("ReportInstalled", report.Name).Count;
        await Svc.InstallAsync(report);
        var back = Row(report.Code);
        Assert.Equal(removed.Id, back.Id);
        Assert.Null(back.HostMarketplaceRemovedUtc);
        Assert.True(back.CreatedUtc >= removed.HostMarketplaceRemovedUtc);
        Assert.Equal(installs + 1, Audit("ReportInstalled", report.Name).Count);
    }

    /// <summary>
    /// Passes every request on to a real HttpClientHandler and counts those sent to /oauth/token.
    /// Interlocked keeps the count right if requests overlap.
    /// </summary>
    private sealed class Counting() : DelegatingHandler(new HttpClientHandler())
    {
        public int Tokens;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            if (r.RequestUri!.AbsolutePath == "/oauth/token") Interlocked.Increment(ref Tokens);
            return base.SendAsync(r, ct);
        }
    }

    /// <summary>
    /// Each client wraps the same handler with disposeHandler false, so disposing a client leaves
    /// the handler and its count alive; the client name is ignored.
    /// </summary>
    private sealed class Factory(HttpMessageHandler h) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(h, false);
    }

    [Fact]
    public async Task Registry_token_is_reused_renewed_after_a_registry_restart_and_an_unreachable_registry_throws()
    {
        var standIn = Path.Combine(AppFactory.RepoRoot, "stubs/RegistryStandIn");
        // Port 0 lets the OS choose a free port. The bound address is read from Urls and reused
        // after the restart, so the same connection stays valid.
        var registry = RegistryStandIn.Program.Create([], "http://127.0.0.1:0", standIn);
        await registry.StartAsync();
        var url = registry.Urls.First();
        var config = Get<IConfiguration>();
        // The client id and secret come from the app's configuration.
        var connection = new RegistryConnection(url, config["MarketplaceSettings:ClientId"], config["MarketplaceSettings:ClientSecret"]);
        using var counting = new Counting();
        var client = new MarketplaceRegistryClient(new Factory(counting));

        // Two list calls fetch only one token, so the client keeps the token between calls.
        await client.ListReportsAsync(connection);
        Assert.NotEmpty(await client.ListReportsAsync(connection));
        Assert.Equal(1, counting.Tokens);

        // A restarted registry no longer knows the token: one new token, and the call still succeeds.
        await registry.StopAsync();
        await registry.DisposeAsync();
        registry = RegistryStandIn.Program.Create([], url, standIn);
        await registry.StartAsync();
        Assert.NotEmpty(await client.ListReportsAsync(connection));
        Assert.Equal(2, counting.Tokens);
        // A copy of the connection with a wrong secret fails with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ListReportsAsync(connection with { ClientSecret = "wrong" }));

        // With the registry stopped, listing also throws HttpRequestException.
        await registry.StopAsync();
        await registry.DisposeAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ListReportsAsync(connection));
    }
}
