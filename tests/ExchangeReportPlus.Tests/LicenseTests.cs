/*
 * Covers licensing: the date display setting, the Development licence card on the Settings page,
 * the shell blocking pages outside Development, the demo's day count and ten-report free tier,
 * tamper handling of the stored run list, the blocked-state store's change events, and the paths
 * that stay reachable while blocked. Licence state lives in AppPreferences rows, which SetPref and
 * DemoSince rewrite directly so each scenario starts from a known licence. UI tests render through
 * bUnit with a context whose fallback provider is one DI scope, which plays the role of one
 * browser circuit. Opening a new scope models a page reload.
 */
using Bunit;
using ExchangeReportPlus.Host;
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Components.Pages;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Modules.DesignSystem;
using ExchangeReportPlus.Modules.ReportsExecution;
using ExchangeReportPlus.Shared.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Tests;

public sealed class LicenseTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// A serial key the Activate form accepts. The card later shows it masked: 19 characters become
    /// the first four, 11 asterisks and the last four.
    /// </summary>
    private const string Key = "ABCD-1234-EFGH-5678";

    /// <summary>
    /// Deletes every row with the key and then, unless value is null, adds one, so null removes the
    /// preference. Both happen in one SaveChanges.
    /// </summary>
    private async Task SetPref(string key, string? value)
    {
        await using var db = app.NewDb();
        db.AppPreferences.RemoveRange(db.AppPreferences.Where(p => p.Key == key));
        if (value is not null) db.AppPreferences.Add(new AppPreference { Key = key, Value = value });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns null when no row with the key exists.
    /// </summary>
    private string? Pref(string key)
    {
        using var db = app.NewDb();
        return db.AppPreferences.AsNoTracking().FirstOrDefault(p => p.Key == key)?.Value;
    }

    /// <summary>A Development demo activated <paramref name="daysAgo"/> days ago, with no demo runs recorded and no blocked state.</summary>
    private async Task DemoSince(double daysAgo)
    {
        await SetPref("DevLicenseMode", "Demo");
        await SetPref("DevLicenseKey", "DEMO");
        // Stored in round-trip "O" format so the day count reads back the exact instant.
        await SetPref("DevLicenseActivatedUtc", DateTimeOffset.UtcNow.AddDays(-daysAgo).ToString("O"));
        // Removing InstallMeta clears the recorded demo runs.
        await SetPref("InstallMeta", null);
        await SetPref(PreferenceKeys.LicenseBlockedPhase, null);
        await SetPref(PreferenceKeys.LicenseBlockedReason, null);
    }

    /// <summary>
    /// Signs in as the shell tests' user and navigates before anything renders, so the component
    /// sees path as its current URI.
    /// </summary>
    private static BunitContext Ctx(IServiceProvider services, string path = "/")
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.AddAuthorization().SetAuthorized(ShellTests.User);
        ctx.Services.AddFallbackServiceProvider(services);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(path);
        return ctx;
    }

    /// <summary>
    /// Single throws if no button, or more than one, has this text.
    /// </summary>
    private static void Press(IRenderedComponent<Settings> cut, string text) =>
        cut.Soon(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == text)).Click();

    private static void ExpectToast(IServiceProvider sp, string text) =>
        Assert.Contains(text, sp.GetRequiredService<ToastService>().Toasts.Select(t => t.Text));

    [Fact]
    public async Task Display_format_is_saved_audited_and_used_on_every_page_after_a_reload()
    {
        // The first scope and context are disposed before the reload, so the second circuit gets
        // nothing from the first but what was saved.
        using (var scope = app.Services.CreateScope())
        await using (var ctx = Ctx(scope.ServiceProvider, "/settings"))
        {
            var cut = ctx.Render<Settings>();
            cut.WaitForAssertion(() => Assert.Contains("Activation status", cut.Markup));
            cut.Find("select").Change("yyyy-MM-dd");
            Press(cut, "Save");
            cut.WaitForAssertion(() => ExpectToast(scope.ServiceProvider, "Display settings saved."));
        }
        // Saving the format must write a SettingsUpdated audit row whose detail names the chosen
        // format.
        using (var db = app.NewDb())
            Assert.Contains(db.ApplicationAuditLogs.AsNoTracking().Where(a => a.Action == "SettingsUpdated").ToList(),
                a => a.Detail == "Date display format saved as 'yyyy-MM-dd'.");

        // A reload is a new circuit: the shell loads the saved format for whatever page it shows.
        await using var reload = app.Services.CreateAsyncScope();
        await using var ctx2 = Ctx(reload.ServiceProvider, "/audit");
        var shell = ctx2.Render<MainLayout>(p => p.Add(x => x.Body, (RenderFragment)(b => b.AddContent(0, "body"))));
        var prefs = reload.ServiceProvider.GetRequiredService<IUserPreferencesService>();
        // Any fixed instant works. Formatting its local time as yyyy-MM-dd must match what the new
        // circuit's preferences service produces, which shows the shell loaded the saved format.
        var when = new DateTimeOffset(2026, 5, 9, 12, 0, 0, TimeSpan.Zero);
        shell.WaitForAssertion(() => Assert.Equal(when.ToLocalTime().ToString("yyyy-MM-dd"), prefs.FormatDateTime(when)));
    }

    [Fact]
    public async Task Licence_card_in_Development_activates_upgrades_and_deactivates()
    {
        await SetPref("DevLicenseMode", null); // the next read seeds a fresh demo
        using var scope = app.Services.CreateScope();
        await using var ctx = Ctx(scope.ServiceProvider, "/settings");
        var cut = ctx.Render<Settings>();
        cut.WaitForAssertion(() => Assert.Contains("Expires on", cut.Markup));
        // The status badge reads Demo, and reading the card seeded the Demo mode preference.
        Assert.Contains(">Demo</span>", cut.Markup);
        Assert.Equal("Demo", Pref("DevLicenseMode"));

        Press(cut, "Activate");
        // Activating with an empty key is refused with a toast.
        cut.WaitForAssertion(() => ExpectToast(scope.ServiceProvider, "Enter a license key."));

        cut.Find("input[placeholder='Enter your serial key']").Change(Key);
        Press(cut, "Activate");
        cut.Soon(() =>
        {
            ExpectToast(scope.ServiceProvider, "License activated.");
            Assert.Contains(">Licensed</span>", cut.Markup);
            // After activation the key input shows the masked key rather than the one typed.
            Assert.Equal("ABCD***********5678", cut.Find("input[placeholder='Enter your serial key']").GetAttribute("value"));
        });

        Press(cut, "Upgrade");
        cut.WaitForAssertion(() => ExpectToast(scope.ServiceProvider, "License upgraded."));

        Press(cut, "Deactivate");
        cut.WaitForAssertion(() => ExpectToast(scope.ServiceProvider, "License deactivated."));
        cut.WaitForAssertion(() => Assert.Contains(">Demo</span>", cut.Markup));
        // Deactivating returns to a demo under the DEMO key with all 30 days left.
        Assert.Equal("DEMO", Pref("DevLicenseKey"));
        var detail = await scope.ServiceProvider.GetRequiredService<ILicenseService>().GetDetailAsync();
        Assert.Equal((true, (short)30), (detail.IsValid, detail.DaysRemaining));
    }

    [Fact]
    public async Task Outside_Development_the_refusing_licence_blocks_every_page_but_the_exempt_ones()
    {
        // A separate host in the Production environment, disposed when the test ends.
        await using var prod = app.WithWebHostBuilder(b => b.UseEnvironment("Production"));
        // Each page load is a new circuit with its own scope.
        foreach (var path in new[] { "/instances", "/", "/reports/onprem/x", "/settings" })
        {
            await using var circuit = prod.Services.CreateAsyncScope();
            await using var ctx = Ctx(circuit.ServiceProvider, path);
            // Rendering the layout alone is enough for the shell to show the alert and redirect.
            var cut = ctx.Render<MainLayout>(p => p.Add(x => x.Body, (RenderFragment)(b => b.AddContent(0, "body"))));
            cut.Soon(() =>
            {
                Assert.Contains("The licence server cannot be reached", cut.Find(".alert").TextContent);
                // Every path except /settings ends at /license-blocked, because /settings is
                // exempt from the block.
                Assert.EndsWith(path == "/settings" ? path : "/license-blocked", ctx.Services.GetRequiredService<NavigationManager>().Uri);
            });
            // The card is only tried on /settings.
            if (path != "/settings") continue;

            var page = ctx.Render<Settings>();
            page.WaitForAssertion(() => Assert.Contains("Not activated", page.Markup));
            page.Find("input[placeholder='Enter your serial key']").Change(Key);
            Press(page, "Activate");
            page.WaitForAssertion(() => ExpectToast(circuit.ServiceProvider, "The licence server cannot be reached, so the licence could not be activated."));
        }

        await using var scope = prod.Services.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var licence = sp.GetRequiredService<ILicenseService>();
        // Outside Development the registered licence service is HcAdminLicenseService, and every
        // call to it fails here.
        Assert.IsType<HcAdminLicenseService>(licence);
        // Nothing makes the check pass.
        Assert.False((await licence.ActivateAsync("DEMO")).Success);
        Assert.False((await licence.UpgradeAsync()).Success);
        Assert.False((await licence.DeactivateAsync()).Success);
        var gate = sp.GetRequiredService<IReportLicenseGate>();
        Assert.False((await gate.GetStatusAsync()).RunAllowed);
        Assert.Equal(ReportRunDecision.LicenseInvalid, await gate.CanRunReportAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task An_expired_demo_runs_the_first_ten_reports_and_locks_the_rest()
    {
        // Forty days back is past the 30-day demo, so the free tier applies.
        await DemoSince(40);
        var tag = Guid.NewGuid().ToString("N")[..8];
        List<ReportDefinition> reports;
        Guid instanceId;
        using (var db = app.NewDb())
        {
            // Twelve reports with a shared random tag. With InstallMeta cleared, only this test's
            // runs are counted.
            reports = Enumerable.Range(1, 12).Select(i => new ReportDefinition
            {
                Id = Guid.NewGuid(), Code = $"{tag}-{i}", Name = $"{tag} {i}", SubCategory = "Free tier",
                ColumnsJson = """[{"field":"Name","label":"Name"}]""", CreatedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow,
            }).ToList();
            db.ReportDefinitions.AddRange(reports);
            db.SaveChanges();
            instanceId = db.ExchangeInstances.First().Id;
        }

        using var scope = app.Services.CreateScope();
        var runs = scope.ServiceProvider.GetRequiredService<ReportExecutionService>();
        var gate = scope.ServiceProvider.GetRequiredService<IReportLicenseGate>();
        var none = new Dictionary<string, string>();
        // Runs the first ten, then the first one again. A repeat does not take a slot, so the
        // count stays at 10.
        foreach (var r in reports.Take(10).Append(reports[0]))
            Assert.Equal("Completed", (await runs.RunAsync(r.Id, instanceId, none)).Status);

        var status = await gate.GetStatusAsync();
        Assert.Equal((ReportLicenseMode.DemoFreeTierActive, 10), (status.Mode, status.UniqueReportCount));
        Assert.All(reports.Take(10), r => Assert.False(status.IsReportLocked(r.Id)));
        Assert.All(reports.Skip(10), r => Assert.True(status.IsReportLocked(r.Id)));
        // The eleventh report throws, and the refused run is not recorded.
        await Assert.ThrowsAsync<ReportLicenseException>(() => runs.RunAsync(reports[10].Id, instanceId, none));
        Assert.Equal(10, (await gate.GetStatusAsync()).UniqueReportCount);
    }

    [Theory]
    [InlineData("Demo", 0, 30, true)]
    [InlineData("Demo", 10.6, 20, true)]
    [InlineData("Demo", 29.9, 1, true)]
    [InlineData("Demo", 30, 0, false)]
    [InlineData("Demo", 45, 0, false)]
    [InlineData("Licensed", 45, 0, true)] // a key never expires
    public async Task Demo_counts_down_whole_days_from_activation(string mode, double daysAgo, int remaining, bool valid)
    {
        // Whole days round up. For example, 10.6 days ago gives 30 - 10.6 = 19.4, shown as 20, and
        // 29.9 gives 0.1, shown as 1. At 30 or more the count is 0 and the demo is invalid.
        // Licensed mode shows 0 but stays valid.
        await DemoSince(daysAgo);
        await SetPref("DevLicenseMode", mode);
        var detail = await app.InScopeAsync(sp => sp.GetRequiredService<ILicenseService>().GetDetailAsync());
        // IsDemoExpired is true only for a demo that is no longer valid.
        Assert.Equal((remaining, valid, mode == "Demo" && !valid), (detail.DaysRemaining, detail.IsValid, detail.IsDemoExpired));
        Assert.Equal(mode == "Demo" ? (valid ? "Demo" : "DemoExpired") : "Licensed", detail.LicenseStatus);
    }

    [Theory]
    [InlineData(false, 10, 99, true)]  // demo running: everything runs
    [InlineData(true, 10, 3, true)]    // one of the first ten
    [InlineData(true, 9, 99, true)]    // a free slot is left
    [InlineData(true, 10, 99, false)]  // free tier used up
    [InlineData(true, 11, 10, false)]  // recorded before expiry, but the 11th
    public void Free_tier_keeps_the_first_ten_distinct_reports(bool expired, int used, int index, bool allowed)
    {
        // usedIds are the first used ids out of 100, and index picks the report to run. For
        // example, with 11 used, ids[10] is in the list but past the first ten, so it is refused.
        var ids = Enumerable.Range(0, 100).Select(_ => Guid.NewGuid()).ToList();
        var usedIds = ids.Take(used).ToList();
        var decision = DemoLicenseRules.EvaluateRun(false, expired, used, usedIds, ids[index]);
        Assert.Equal(allowed, decision == ReportRunDecision.Allowed);
        // The same inputs through ReportLicenseStatus must lock exactly the report the decision
        // refuses.
        var status = new ReportLicenseStatus(DemoLicenseRules.ResolveMode(false, expired), true, used, 10, 0, usedIds);
        Assert.Equal(!allowed, status.IsReportLocked(ids[index]));
    }

    [Fact]
    public async Task Tampered_install_meta_counts_the_free_tier_as_used()
    {
        await DemoSince(40);
        var id = Guid.NewGuid();
        // The list edited to hold one report, with the seal of the empty list.
        var tampered = InstallMetaProtector.Protect($"[\"{id}\"]").Split('.')[0] + "." + InstallMetaProtector.Protect("[]").Split('.')[1];
        await SetPref("InstallMeta", tampered);

        using var scope = app.Services.CreateScope();
        var gate = scope.ServiceProvider.GetRequiredService<IReportLicenseGate>();
        var status = await gate.GetStatusAsync();
        // A broken seal counts the free tier as fully used, with no ids known, so even the listed
        // report is refused.
        Assert.Equal((10, 0), (status.UniqueReportCount, status.UsedReportIds.Count));
        Assert.Equal(ReportRunDecision.TrialUnavailableReportLimitReached, await gate.CanRunReportAsync(id));
        await gate.RecordDemoAttemptAsync(Guid.NewGuid());
        Assert.Equal(tampered, Pref("InstallMeta")); // not reset by a new run
    }

    [Fact]
    public async Task Blocked_state_changes_fire_once_and_the_stored_phase_follows_deactivate_and_activate()
    {
        await DemoSince(0);
        using var scope = app.Services.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<LicenseBlockedStateStore>();
        var licence = scope.ServiceProvider.GetRequiredService<ILicenseService>();
        var changes = 0;
        store.StateChanged += () => changes++;

        // Repeating a call with the same state does not fire again: blocking once and clearing
        // once give two changes.
        store.SetBlocked("m", true);
        store.SetBlocked("m", true);
        store.Clear();
        store.Clear();
        Assert.Equal(2, changes);

        await licence.DeactivateAsync(); // no blocked state: none is created
        Assert.Null(await licence.GetBlockedStateAsync());

        await store.SetPhaseAsync(LicenseBlockedUiPhase.HardBlocked, "Key revoked.");
        await licence.DeactivateAsync();
        // Deactivating from HardBlocked keeps the reason but moves the phase to UpgradeRequired,
        // and a successful activation then removes the blocked state.
        Assert.Equal(new LicenseBlockedState("Key revoked.", false, LicenseBlockedUiPhase.UpgradeRequired), await licence.GetBlockedStateAsync());
        Assert.True((await licence.ActivateAsync(Key)).Success);
        Assert.Null(await licence.GetBlockedStateAsync());
        Assert.Equal(5, changes);
    }

    /// <summary>
    /// Matching ignores case and a trailing slash, and needs the whole path segment. /settings-x
    /// and /accounts are not exempt even though they start like exempt paths.
    /// </summary>
    [Theory]
    [InlineData("/license-blocked", true)]
    [InlineData("/settings", true)]
    [InlineData("/Settings/", true)]
    [InlineData("/login", true)]
    [InlineData("/account/logout", true)]
    [InlineData("/Error", true)]
    [InlineData("/not-found", true)]
    [InlineData("/", false)]
    [InlineData("/instances", false)]
    [InlineData("/settings-x", false)]
    [InlineData("/accounts", false)]
    [InlineData("/reports/onprem/x", false)]
    public void Exempt_paths(string path, bool exempt) =>
        Assert.Equal(exempt, ReportNavigationPolicy.IsExemptFromLicenseBlock(path));
}
