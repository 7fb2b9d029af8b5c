/*
 * Tests report navigation: the side menu panel, the View All Reports modal and
 * IReportNavigationService with its favourites, recent visits and search scope. Each test inserts
 * report rows straight into the database, tagged with a per-instance string in both code and name.
 * Links keeps only tagged text, so reports from other tests don't count. WithTypes switches the
 * enabled instance types for one block and then restores them; SetPref replaces or deletes a
 * single preference. Rendered components resolve services from the test's scope through the
 * fallback provider, so Nav calls and the menu act on the same stored data.
 */
using Bunit;
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Components.Shared;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Modules.ReportsCatalog;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Tests;

public sealed class ReportNavigationTests(AppFactory app) : IClassFixture<AppFactory>, IDisposable
{
    private readonly IServiceScope scope = app.Services.CreateScope();
    /// <summary>
    /// Eight hex digits of a fresh GUID, used in both names and codes.
    /// </summary>
    private readonly string tag = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Resolved on each use from the test scope.
    /// </summary>
    private IReportNavigationService Nav => scope.ServiceProvider.GetRequiredService<IReportNavigationService>();

    public void Dispose() => scope.Dispose();

    /// <summary>Inserts installed reports named "{tag} {name}", in the given order of SortOrder.</summary>
    private List<ReportDefinition> Add(string category, string sub, params string[] names)
    {
        // Codes are the tag plus the lower-cased name with spaces turned into hyphens, e.g. "Find
        // 01" becomes "{tag}-find-01". SortOrder is the name's position in the list. No removal
        // stamp is set, so the rows count as installed.
        using var db = app.NewDb();
        var rows = names.Select((n, i) => new ReportDefinition
        {
            Id = Guid.NewGuid(), Code = $"{tag}-{n.Replace(' ', '-').ToLowerInvariant()}", Name = $"{tag} {n}",
            Category = category, SubCategory = sub, SortOrder = i, CreatedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow,
        }).ToList();
        db.ReportDefinitions.AddRange(rows);
        db.SaveChanges();
        return rows;
    }

    /// <summary>Runs <paramref name="work"/> with only the given instance types enabled, then restores the instances.</summary>
    private async Task WithTypes(string[] types, Func<Task> work)
    {
        Dictionary<Guid, bool> saved;
        using (var db = app.NewDb())
        {
            var all = db.ExchangeInstances.ToList();
            // saved maps each instance Id to its old flag; an empty types array disables every
            // instance.
            saved = all.ToDictionary(x => x.Id, x => x.IsEnabled);
            all.ForEach(x => x.IsEnabled = types.Contains(x.Type));
            db.SaveChanges();
        }
        // The finally block restores the flags even when work throws, so a failed assert does not
        // leave types disabled for other tests.
        try { await work(); }
        finally
        {
            using var db = app.NewDb();
            db.ExchangeInstances.ToList().ForEach(x => x.IsEnabled = saved[x.Id]);
            db.SaveChanges();
        }
    }

    private async Task SetPref(string key, string? value)
    {
        await using var db = app.NewDb();
        // Removes any row for the key, then adds one unless value is null, so at most one row
        // remains and null deletes the preference.
        db.AppPreferences.RemoveRange(db.AppPreferences.Where(p => p.Key == key));
        if (value is not null) db.AppPreferences.Add(new AppPreference { Key = key, Value = value });
        await db.SaveChangesAsync();
    }

    private BunitContext Ctx()
    {
        // Loose JS interop and the test scope as fallback, as in the other test classes; each test
        // renders its own component.
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        return ctx;
    }

    /// <summary>
    /// Trimmed texts of the matched elements that contain the tag, in document order.
    /// </summary>
    private List<string> Links<T>(IRenderedComponent<T> cut, string selector = "a") where T : IComponent =>
        cut.FindAll(selector).Select(a => a.TextContent.Trim()).Where(t => t.Contains(tag)).ToList();

    /// <summary>
    /// Matches on the start of the trimmed text, so a toggle whose text goes on after its label
    /// still matches. The lookup runs inside Soon.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> cut, string selector, string text) where T : IComponent =>
        cut.Soon(() => cut.FindAll(selector).First(e => e.TextContent.Trim().StartsWith(text))).Click();

    [Fact]
    public async Task Side_menu_shows_quick_access_history_view_all_and_search_with_one_dropdown_open()
    {
        // One report is visited and the other starred, so each dropdown has a single known entry.
        var r = Add("OnPrem", "Mailboxes", "Seen", "Starred");
        await Nav.RecordVisitAsync(r[0].Id);
        Assert.True(await Nav.ToggleFavoriteAsync(r[1].Id));
        using var ctx = Ctx();
        var cut = ctx.Render<ReportNavPanel>();
        cut.WaitForAssertion(() => Assert.Contains("Recently Viewed", cut.Markup));
        foreach (var text in new[] { "Quick Access", "Favorites", "Reports History", "View All Reports", "Type at least 5 characters to search" })
            Assert.Contains(text, cut.Markup);
        Assert.NotNull(cut.Find("input.erp-report-nav-filter[placeholder='Search report...']"));

        Click(cut, ".menu-toggle", "Favorites");
        cut.Soon(() => Assert.Equal([$"{tag} Starred"], Links(cut, ".menu-item-open a")));
        // Opening Recently Viewed after Favorites leaves only one open item, so opening a dropdown
        // closes the other.
        Click(cut, ".menu-toggle", "Recently Viewed");
        cut.Soon(() =>
        {
            Assert.Single(cut.FindAll(".menu-item-open"));
            Assert.Equal([$"{tag} Seen"], Links(cut, ".menu-item-open a"));
        });
    }

    [Fact]
    public async Task Search_needs_five_characters_shows_ten_with_the_rest_counted_and_follows_the_scope()
    {
        // Twelve OnPrem reports and one ExchangeOnline report all match "{tag} find", but with the
        // scope on OnPrem only the twelve count.
        Add("OnPrem", "Auditing", Enumerable.Range(1, 12).Select(i => $"Find {i:00}").ToArray());
        Add("ExchangeOnline", "Mail Flow", "Find Online");
        await Nav.SetSearchScopeAsync("OnPrem");
        using var ctx = Ctx();
        var cut = ctx.Render<ReportNavPanel>();
        cut.WaitForAssertion(() => Assert.Contains("Type at least 5", cut.Markup));
        var box = () => cut.Find("input.erp-report-nav-filter");

        // Six characters with the spaces but four without still shows the prompt, so the input is
        // trimmed before the length check.
        box().Input(" abcd ");
        Assert.Contains("Type at least 5 characters to search", cut.Markup);
        // Ten of the twelve show, with Find 01 first, and the other two are counted.
        box().Input($"{tag} find");
        cut.Soon(() =>
        {
            Assert.Equal(10, Links(cut).Count);
            Assert.Equal($"{tag} Find 01", Links(cut)[0]);
            Assert.Contains("2 more — refine search", cut.Markup);
        });
        // The code matches as well as the name.
        box().Input($"{tag}-find-online");
        // The code belongs to the ExchangeOnline report, which is outside the OnPrem scope, so
        // nothing matches until the M365 button switches the scope.
        cut.WaitForAssertion(() => Assert.Contains("No reports match your search", cut.Markup));
        Click(cut, ".erp-report-nav-scope-btn", "M365");
        cut.WaitForAssertion(() => Assert.Equal([$"{tag} Find Online"], Links(cut)));
        // A term that matches no name or code also shows the empty message.
        box().Input("zzzzz-no-such-report");
        cut.WaitForAssertion(() => Assert.Contains("No reports match your search", cut.Markup));

        // With one type only there is no toggle and that type's reports alone show, whatever scope was stored.
        await WithTypes(["OnPrem"], async () =>
        {
            using var ctx2 = Ctx();
            // A fresh panel is rendered so it reads the enabled types anew.
            var cut2 = ctx2.Render<ReportNavPanel>();
            cut2.WaitForAssertion(() => Assert.Contains("Type at least 5", cut2.Markup));
            Assert.Empty(cut2.FindAll(".erp-report-nav-scope-btn"));
            cut2.Find("input.erp-report-nav-filter").Input($"{tag} find");
            cut2.WaitForAssertion(() => Assert.Equal(10, Links(cut2).Count));
            Assert.Equal("OnPrem", await Nav.GetSearchScopeAsync());
        });
    }

    [Fact]
    public async Task View_all_reports_lists_categories_in_order_and_open_records_the_visit()
    {
        // Three OnPrem subcategories are added, and the modal orders Mailboxes before Licenses
        // before Custom Things whatever the insert order. m holds Zulu at SortOrder 0 and Alpha at
        // SortOrder 1.
        Add("OnPrem", "Custom Things", "Custom");
        Add("OnPrem", "Licenses", "Licence");
        var m = Add("OnPrem", "Mailboxes", "Zulu", "Alpha");
        using var ctx = Ctx();
        var cut = ctx.Render<ViewAllReportsModal>();
        var modal = scope.ServiceProvider.GetRequiredService<ViewAllReportsModalState>();
        // Open runs through InvokeAsync on the renderer's dispatcher, as component state changes
        // require.
        await cut.InvokeAsync(modal.Open);
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".erp-view-all-reports-category")));
        var cats = cut.FindAll(".erp-view-all-reports-category").Select(c => c.TextContent.Trim()).ToList();
        Assert.True(cats.IndexOf("Mailboxes") < cats.IndexOf("Licenses") && cats.IndexOf("Licenses") < cats.IndexOf("Custom Things"));

        Click(cut, ".erp-view-all-reports-category", "Mailboxes");
        var cards = cut.Soon(() =>
        {
            var found = cut.FindAll(".erp-view-all-reports-card").Where(c => c.TextContent.Contains(tag)).ToList();
            Assert.Equal(2, found.Count);
            return found;
        });
        Assert.Contains("Zulu", cards[0].TextContent); // SortOrder before name
        // The second card is Alpha. Its button navigates to the report's page under
        // /reports/onprem and records a visit that heads the recent list.
        cards[1].QuerySelector("button")!.Click();
        cut.WaitForAssertion(() => Assert.EndsWith($"/reports/onprem/{m[1].Code}", ctx.Services.GetRequiredService<NavigationManager>().Uri));
        Assert.Equal(m[1].Id, (await Nav.LoadAsync()).RecentlyViewed[0].Id);

        // With every instance disabled, the modal shows the setup hint instead of reports.
        await WithTypes([], async () =>
        {
            using var ctx2 = Ctx();
            var cut2 = ctx2.Render<ViewAllReportsModal>();
            await cut2.InvokeAsync(modal.Open);
            cut2.WaitForAssertion(() => Assert.Contains("Configure an Exchange instance to browse reports.", cut2.Markup));
        });
    }

    [Fact]
    public async Task Visits_and_stars_update_the_menu_at_once_and_a_licence_locked_report_shows_the_lock()
    {
        var r = Add("OnPrem", "Groups", "Live")[0];
        using var ctx = Ctx();
        var cut = ctx.Render<ReportNavPanel>();
        cut.WaitForAssertion(() => Assert.Contains("Reports History", cut.Markup));
        // Both calls go through the renderer's dispatcher, and the menu then shows the entry
        // without a new render from the test.
        await cut.InvokeAsync(() => Nav.ToggleFavoriteAsync(r.Id));
        await cut.InvokeAsync(() => Nav.RecordVisitAsync(r.Id));
        cut.WaitForAssertion(() => Assert.Contains("Recently Viewed", cut.Markup));
        Click(cut, ".menu-toggle", "Favorites");
        bool Locked() => cut.FindAll(".menu-item-open a").Single(a => a.TextContent.Contains(tag)).QuerySelector(".la-lock") is not null;
        cut.Soon(() =>
        {
            Assert.Equal([$"{tag} Live"], Links(cut, ".menu-item-open a"));
            Assert.False(Locked());
        });

        // A demo past its 30 days with an unreadable usage list counts as the free tier used up: every report locks.
        await SetPref("DevLicenseActivatedUtc", DateTimeOffset.UtcNow.AddDays(-40).ToString("O"));
        await SetPref("InstallMeta", "tampered");
        try
        {
            // The preferences change outside the menu; the hub's license notice is what the test
            // expects to make the lock appear.
            await cut.InvokeAsync(scope.ServiceProvider.GetRequiredService<IReportMenuRefreshHub>().NotifyLicenseChanged);
            cut.WaitForAssertion(() => Assert.True(Locked()));
        }
        finally
        {
            // Both preferences are put back, with the activation set to now, even when the lock
            // assert fails.
            await SetPref("InstallMeta", null);
            await SetPref("DevLicenseActivatedUtc", DateTimeOffset.UtcNow.ToString("O"));
        }
        // A second toggle removes the favourite, and the open menu drops it.
        await cut.InvokeAsync(() => Nav.ToggleFavoriteAsync(r.Id));
        cut.WaitForAssertion(() => Assert.DoesNotContain($"{tag} Live", string.Join("|", Links(cut, ".menu-item-open a"))));
    }

    [Fact]
    public async Task Only_installed_reports_of_enabled_instance_types_are_available()
    {
        // Two OnPrem reports and one ExchangeOnline report; Gone gets a removal stamp, so the
        // catalog no longer finds it by code.
        var onPrem = Add("OnPrem", "Mailboxes", "Here")[0];
        var online = Add("ExchangeOnline", "Mailboxes", "There")[0];
        var gone = Add("OnPrem", "Mailboxes", "Gone")[0];
        await using (var db = app.NewDb())
            await db.ReportDefinitions.Where(x => x.Id == gone.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.HostMarketplaceRemovedUtc, DateTimeOffset.UtcNow));
        // Here is starred before OnPrem is disabled, to check how a favourite of a hidden type is
        // kept.
        await Nav.ToggleFavoriteAsync(onPrem.Id);
        var catalog = scope.ServiceProvider.GetRequiredService<ReportsCatalogService>();
        Assert.Null(await catalog.GetByCodeAsync("OnPrem", gone.Code));
        Assert.NotNull(await catalog.GetByCodeAsync("OnPrem", onPrem.Code));

        await WithTypes(["ExchangeOnline"], async () =>
        {
            // With only ExchangeOnline enabled, OnPrem reports leave both the available list and
            // the favourites list, yet the id stays in FavoriteIds. After the types are restored
            // the favourite shows again, while the removed report stays hidden.
            var s = await Nav.LoadAsync();
            Assert.False(s.HasOnPremInstance);
            Assert.Contains(s.AvailableReports, x => x.Id == online.Id);
            Assert.DoesNotContain(s.AvailableReports, x => x.Id == onPrem.Id || x.Id == gone.Id);
            // The favourite of the disabled type stays stored and comes back with its type.
            Assert.DoesNotContain(s.Favorites, x => x.Id == onPrem.Id);
            Assert.Contains(onPrem.Id, s.FavoriteIds);
        });
        var all = await Nav.LoadAsync();
        Assert.Contains(all.Favorites, x => x.Id == onPrem.Id);
        Assert.DoesNotContain(all.AvailableReports, x => x.Id == gone.Id);
    }

    [Theory]
    [InlineData(true, false, "ExchangeOnline", "OnPrem")]
    [InlineData(false, true, "OnPrem", "ExchangeOnline")]
    [InlineData(true, true, "ExchangeOnline", "ExchangeOnline")]
    [InlineData(true, true, "onprem-or-junk", "OnPrem")]
    public async Task Search_scope_resolves_from_the_enabled_types_then_the_stored_choice(bool onPrem, bool online, string stored, string expected)
    {
        // Spreads build the enabled types, e.g. (true, false) gives ["OnPrem"] and (true, true)
        // gives both.
        string[] types = [.. onPrem ? ["OnPrem"] : Array.Empty<string>(), .. online ? ["ExchangeOnline"] : Array.Empty<string>()];
        // One enabled type wins over any stored value. With both types enabled, a valid stored
        // choice is kept and an unknown one falls back to OnPrem.
        await Nav.SetSearchScopeAsync(stored);
        await WithTypes(types, async () => Assert.Equal(expected, await Nav.GetSearchScopeAsync()));
    }

    [Fact]
    public async Task Favourites_and_recents_keep_the_newest_ten_with_a_revisit_moved_to_the_front()
    {
        // Eleven reports are each starred and visited in order, then the sixth is visited again.
        var ids = Add("OnPrem", "Security", Enumerable.Range(1, 11).Select(i => $"Cap {i}").ToArray()).Select(x => x.Id).ToList();
        foreach (var id in ids)
        {
            Assert.True(await Nav.ToggleFavoriteAsync(id));
            await Nav.RecordVisitAsync(id);
        }
        await Nav.RecordVisitAsync(ids[5]);
        var s = await Nav.LoadAsync();
        // Only ten survive, newest first from ids[10] down to ids[1], so ids[0], the oldest, is no
        // longer a favourite. The revisited ids[5] moves to the front of the recents.
        var newestFirst = Enumerable.Reverse(ids).Take(10).ToList();
        Assert.Equal(newestFirst, s.Favorites.Select(x => x.Id));
        Assert.False(await Nav.IsFavoriteAsync(ids[0]));
        Assert.Equal([ids[5], .. newestFirst.Where(i => i != ids[5])], s.RecentlyViewed.Select(x => x.Id));
    }

    [Fact]
    public async Task Bad_stored_json_reads_as_empty_and_is_overwritten()
    {
        var r = Add("OnPrem", "Mailboxes", "Json")[0];
        // Bad JSON is written into the report's columns and into both preference lists.
        await using (var db = app.NewDb())
            await db.ReportDefinitions.Where(x => x.Id == r.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.ColumnsJson, "{not json"));
        await SetPref("ReportFavorites", "{broken");
        await SetPref("ReportRecentlyViewed", "[1,2");
        // The unreadable lists load as empty rather than failing, and a toggle writes a fresh list
        // holding only this report.
        var s = await Nav.LoadAsync();
        Assert.Empty(s.Favorites);
        Assert.Empty(s.RecentlyViewed);
        Assert.True(await Nav.ToggleFavoriteAsync(r.Id));
        Assert.Equal([r.Id], (await Nav.LoadAsync()).Favorites.Select(x => x.Id));

        // The broken columns text also reads as no columns.
        var dto = await scope.ServiceProvider.GetRequiredService<ReportsCatalogService>().GetByIdAsync(r.Id);
        Assert.Empty(dto!.GetColumns());
    }
}
