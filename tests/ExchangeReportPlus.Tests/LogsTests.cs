/*
 * Tests the audit log and the application error log through their services, direct database rows
 * and bUnit-rendered pages. xUnit builds a new instance for each test, so each test opens its own
 * async scope on the shared AppFactory and disposes it afterwards. Get resolves services from that
 * scope, and Page lets the rendered page fall back to the same scope, so the test and the page
 * share services. Each test tags its data with a fresh Unique string and searches for it, which
 * keeps rows from other tests out of the counts. Until polls for entries that do not appear at
 * once.
 */
using System.Text.RegularExpressions;
using Bunit;
using ExchangeReportPlus.Host.Components.Pages;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Infrastructure.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ExchangeReportPlus.Tests;

public sealed class LogsTests(AppFactory app) : IClassFixture<AppFactory>, IAsyncDisposable
{
    /// <summary>
    /// One scope per test instance; the services it hands out live until DisposeAsync.
    /// </summary>
    private readonly AsyncServiceScope scope = app.Services.CreateAsyncScope();
    private T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();
    /// <summary>
    /// Gives "t" followed by the first ten hex digits of a dashless GUID, eleven characters in all,
    /// so a search on it matches only this test's rows.
    /// </summary>
    private static string Unique() => "t" + Guid.NewGuid().ToString("N")[..10];

    public ValueTask DisposeAsync() => scope.DisposeAsync();

    /// <summary>
    /// Loose JS interop lets JavaScript calls that nobody set up return defaults instead of failing
    /// the render. The fallback provider supplies, from the test scope, any service the bUnit
    /// context lacks. The caller owns the returned context and must dispose it.
    /// </summary>
    private BunitContext Page<TPage>(out IRenderedComponent<TPage> cut) where TPage : Microsoft.AspNetCore.Components.IComponent
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        cut = ctx.Render<TPage>();
        return ctx;
    }

    /// <summary>
    /// The button is looked up inside Soon, and the button found is clicked. The text must equal
    /// the trimmed button text exactly. scopeSelector is prefixed to " button": "tbody" gives
    /// "tbody button", while the empty default gives " button", which matches every button. First
    /// throws when nothing matches.
    /// </summary>
    private static void Click<TPage>(IRenderedComponent<TPage> cut, string text, string scopeSelector = "") where TPage : Microsoft.AspNetCore.Components.IComponent =>
        cut.Soon(() => cut.FindAll(scopeSelector + " button").First(b => b.TextContent.Trim() == text)).Click();

    /// <summary>
    /// Picks the first select whose text contains the given text; that text includes its option
    /// labels, which is what "per page" and "Saved filters" rely on. There is no retry, so the
    /// select must already be rendered.
    /// </summary>
    private static AngleSharp.Dom.IElement Select<TPage>(IRenderedComponent<TPage> cut, string text) where TPage : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll("select").First(s => s.TextContent.Contains(text));

    /// <summary>
    /// Checks done up to 100 times with 50 ms pauses, about five seconds, and stops at the first
    /// true result. It never throws when time runs out, so the assertions that follow report the
    /// failure.
    /// </summary>
    private static Task Until(Func<Task<bool>> done) => Task.Run(async () =>
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(50);
    });

    [Fact]
    public async Task Audit_log_lists_filters_keeps_presets_pages_and_opens_detail()
    {
        // Twelve entries share the tag: an InstanceAdded and a failed SettingsUpdated with a 42 ms
        // duration, both by alice, then ten FilterSaved entries by bob whose resource ends with
        // the tag.
        var tag = Unique();
        var audit = Get<AuditLogService>();
        await audit.AppendAsync(AuditAction.InstanceAdded, AuditStatus.Success, tag + " HQ", "Added", "alice", tag + " HQ");
        await audit.AppendAsync(AuditAction.SettingsUpdated, AuditStatus.Failed, tag + " Settings", "Saved", "alice", durationMs: 42);
        for (var i = 0; i < 10; i++)
            await audit.AppendAsync(AuditAction.FilterSaved, AuditStatus.Success, "bulk " + tag, "x", "bob");

        await using var ctx = Page<AuditLogs>(out var cut);
        cut.Find("input[placeholder^='Resource']").Input(tag);
        Click(cut, "Search");
        // The search finds all twelve, but the first page holds ten rows, the default page size
        // here.
        cut.Soon(() =>
        {
            Assert.Equal(10, cut.FindAll("tbody tr").Count);
            Assert.Contains("12 event(s)", cut.Markup);
        });
        // With 25 per page all twelve fit. Newest first puts the ten bulk rows at 0 to 9,
        // SettingsUpdated at 10 and InstanceAdded at 11.
        Select(cut, "per page").Change("25");
        cut.Soon(() =>
        {
            Assert.Equal(12, cut.FindAll("tbody tr").Count);
            Assert.Contains("SettingsUpdated", cut.FindAll("tbody tr")[10].TextContent); // newest first
            Assert.Contains("42 ms", cut.FindAll("tbody tr")[10].TextContent);
        });

        // The first select is the action filter; narrowing it to InstanceAdded leaves alice's
        // single row.
        var selects = cut.FindAll("select");
        selects[0].Change(nameof(AuditAction.InstanceAdded));
        Click(cut, "Search");
        cut.Soon(() => Assert.Contains("alice", Assert.Single(cut.FindAll("tbody tr")).TextContent));

        // Saving a preset stores the current filter under the name tag. After Reset clears the
        // search box, the preset's option value is read and chosen. The single filtered row coming
        // back shows that the action and resource filters were restored.
        cut.Find("input[placeholder='Preset name']").Input(tag);
        Click(cut, "Save filter");
        Click(cut, "Reset");
        cut.Soon(() => Assert.DoesNotContain(tag, cut.Find("input[placeholder^='Resource']").GetAttribute("value")));
        var preset = cut.Soon(() => Select(cut, "Saved filters").QuerySelectorAll("option").Single(o => o.TextContent == tag).GetAttribute("value"));
        Select(cut, "Saved filters").Change(preset);
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody tr")));
        // Delete acts on the chosen preset and drops its option from the list.
        Click(cut, "Delete");
        cut.Soon(() => Assert.DoesNotContain(cut.FindAll("option"), o => o.TextContent == tag));

        // Only the remaining InstanceAdded row has a View button under tbody, so the modal shows
        // its "tag HQ" resource.
        Click(cut, "View", "tbody");
        cut.Soon(() =>
        {
            Assert.Equal("Audit Log Detail", cut.Find(".modal-title").TextContent);
            Assert.Contains(tag + " HQ", cut.Find(".modal-body").TextContent);
        });
    }

    [Fact]
    public async Task Audit_date_bounds_are_inclusive_and_names_are_stored()
    {
        var tag = Unique();
        var audit = Get<AuditLogService>();
        // A fixed UTC instant; the bounds below move away from it by a single tick.
        var at = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero);
        await audit.AppendAsync(new AuditLogEntry(Guid.NewGuid(), at, AuditAction.ReportExported, AuditStatus.Warning, "u", tag, "d", null, 1));
        // Queries on resource tag with only the date bounds set, and counts the matches.
        async Task<int> Count(DateTimeOffset? from, DateTimeOffset? to) => (await audit.QueryAsync(tag, null, null, from, to)).Count;

        // Both bounds equal to the stamp still match, so each bound is inclusive; a single tick
        // past either bound drops the entry.
        Assert.Equal(1, await Count(at, at));
        Assert.Equal(1, await Count(at.ToOffset(TimeSpan.FromHours(2)), null)); // the same instant in another offset
        Assert.Equal(0, await Count(at.AddTicks(1), null));
        Assert.Equal(0, await Count(null, at.AddTicks(-1)));

        // Action and status are stored as their enum names. Overwriting them with names the enums
        // lack and reading back gives ReportRun and Success instead of an error.
        using var db = app.NewDb();
        var row = db.ApplicationAuditLogs.Single(x => x.Resource == tag);
        Assert.Equal(("ReportExported", "Warning"), (row.Action, row.Status));
        row.Action = "Retired"; row.Status = "Odd";
        db.SaveChanges();
        var read = Assert.Single(await audit.QueryAsync(tag));
        Assert.Equal((AuditAction.ReportRun, AuditStatus.Success), (read.Action, read.Status));
    }

    [Fact]
    public async Task Errors_from_requests_loggers_and_pages_are_listed_searched_shown_and_cleared()
    {
        var tag = Unique();
        // A multipart body with no boundary makes the login post fail unhandled. The error page
        // prints the request id in a code element, which the regex captures; the capture is empty
        // when there is no match.
        var (client, _) = await ShellTests.SignInAsync(app);
        var failed = await client.PostAsync("/account/login", new StringContent("x", null, "multipart/form-data"));
        var requestId = Regex.Match(await failed.Content.ReadAsStringAsync(), "<code>([^<]+)</code>").Groups[1].Value;
        // A logged error from a Reports.* category and a handled exception recorded by operation
        // both carry the tag. The failed request does not, so the wait is for two tagged entries.
        app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Reports." + tag).LogError(new InvalidOperationException("boom"), "Logged {Tag}", tag);
        await Get<IHandledExceptionRecorder>().RecordAsync("Marketplace.LoadReports", new HttpRequestException("refused " + tag), "http://registry");
        var errors = Get<ApplicationErrorLogService>();
        await Until(async () => (await errors.QueryPagedAsync(tag, 1, 10)).Total == 2);

        await using var ctx = Page<ApplicationErrors>(out var cut);
        cut.Find(".erp-list-filters input").Input(tag);
        Click(cut, "Search");
        cut.Soon(() =>
        {
            // Whitespace is collapsed to single spaces because cell texts run together in a row's
            // text.
            var rows = cut.FindAll("tbody tr").Select(r => Regex.Replace(r.TextContent, @"\s+", " ")).ToList();
            Assert.Equal(2, rows.Count);
            Assert.Contains(rows, r => r.Contains("Marketplace.LoadReports Handled Error refused " + tag));
            Assert.Contains(rows, r => r.Contains("Logger Error Logged " + tag + "System.InvalidOperationException"));
        });

        // The request id finds the unhandled request error, and its detail shows the method and
        // path, the exception message and stack frames.
        cut.Find(".erp-list-filters input").Input(requestId);
        Click(cut, "Search");
        cut.Soon(() => Assert.Contains("Unhandled", Assert.Single(cut.FindAll("tbody tr")).TextContent));
        Click(cut, "View", "tbody");
        cut.Soon(() =>
        {
            var detail = cut.Find(".modal-body").TextContent;
            Assert.Contains("POST /account/login", detail);
            Assert.Contains("Missing content-type boundary", detail);
            Assert.Contains("at Microsoft.AspNetCore", detail);
        });

        // Clear Log asks first in a modal whose confirm button sits in the footer. Afterwards the
        // whole log is empty, not just the tagged rows, as the unfiltered total shows.
        Click(cut, "Close", ".modal-footer");
        Click(cut, "Reset");
        Click(cut, "Clear Log");
        cut.Soon(() => Assert.Contains("This cannot be undone", cut.Find(".modal-body").TextContent));
        Click(cut, "Clear Log", ".modal-footer");
        cut.WaitForAssertion(() => Assert.Contains("No errors match your search", cut.Markup));
        Assert.Equal(0, (await errors.QueryPagedAsync(null, 1, 10)).Total);
    }

    [Fact]
    public async Task Error_search_covers_every_field_pages_newest_first_and_reads_unknown_names_as_default()
    {
        var tag = Unique();
        var now = DateTimeOffset.UtcNow;
        using (var db = app.NewDb())
        {
            // Rows are stamped minutes back from now, so a smaller minute count is newer; the
            // defaults are a source and severity that read back unchanged.
            ApplicationErrorLog Row(int minutes, string source = "Handled", string severity = "Critical") => new()
            {
                Id = Guid.NewGuid(), OccurredUtc = now.AddMinutes(-minutes), Source = source, Severity = severity,
                Category = "c", Message = "m" + minutes
            };
            var rows = new[] { Row(1), Row(2), Row(3), Row(4), Row(5, "Gone", "Loud"), Row(6) };
            // Each of the first five rows holds the tag in a different field: message, category,
            // exception type, request path and stack trace. The sixth row has no tag.
            rows[0].Message += tag; rows[1].Category += tag; rows[2].ExceptionType = tag; rows[3].RequestPath = "/" + tag;
            rows[4].StackTrace = "at " + tag; rows[5].Message = "unrelated";
            db.ApplicationErrorLogs.AddRange(rows);
            db.SaveChanges();
        }
        var errors = Get<ApplicationErrorLogService>();

        // Newest first with two rows per page gives rows 1 and 2; row 1's message is "m1" with the
        // tag appended.
        var (first, total) = await errors.QueryPagedAsync(tag, 1, 2);
        Assert.Equal(5, total);
        Assert.Equal("m1" + tag + " m2", string.Join(" ", first.Select(x => x.Message)));
        // Spaces around the term are ignored. Page 3 of size 2 holds only the fifth match, the
        // oldest one: Row(5), stored with source "Gone" and severity "Loud", which read back as
        // Logger and Error.
        var (last, _) = await errors.QueryPagedAsync("  " + tag + " ", 3, 2);
        var oldest = Assert.Single(last);
        Assert.Equal(("Logger", "Error"), (oldest.Source, oldest.Severity));
        // A known stored severity reads back unchanged by id.
        Assert.Equal("Critical", (await errors.GetByIdAsync(first[0].Id))!.Severity);
    }

    [Theory]
    [InlineData("Microsoft.EntityFrameworkCore.Database.Command", LogLevel.Error, false)]
    [InlineData("Microsoft.AspNetCore.Diagnostics.ExceptionHandlerMiddleware", LogLevel.Error, false)]
    [InlineData("Reports.Runner", LogLevel.Warning, false)]
    [InlineData("Reports.Runner", LogLevel.Critical, true)]
    public async Task Logger_keeps_Error_and_Critical_except_its_skipped_categories(string category, LogLevel level, bool kept)
    {
        var tag = Unique();
        var loggers = app.Services.GetRequiredService<ILoggerFactory>();
        // The probe is logged at the theory's level and category. A marker error from another
        // category is logged after it, and the wait ends when the marker appears. When the probe
        // should be kept, the wait also needs both tagged entries.
        loggers.CreateLogger(category).Log(level, "probe {Tag}", tag);
        loggers.CreateLogger("Reports.Marker").LogError("marker {Tag}", tag);
        var errors = Get<ApplicationErrorLogService>();
        await Until(async () => (await errors.QueryPagedAsync(tag, 1, 10)).Items.Any(x => x.Message == "marker " + tag) &&
                                (!kept || (await errors.QueryPagedAsync(tag, 1, 10)).Total == 2));
        // Searching for "probe tag" matches only the probe, and a kept Critical probe keeps its
        // severity.
        var probe = (await errors.QueryPagedAsync("probe " + tag, 1, 10)).Items;
        Assert.Equal(kept, probe.Count == 1);
        if (kept) Assert.Equal("Critical", probe[0].Severity);
    }
}
