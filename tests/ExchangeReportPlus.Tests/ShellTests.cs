/*
 * Tests the web host end to end, covering sign-in, sign-out, page shell, dashboard figures, error
 * pages and restart. HTTP tests sign in through SignInAsync, which fetches the login page, scrapes
 * its anti-forgery token and posts the form on a client that keeps cookies. Component tests render
 * the layout or dashboard with bUnit, borrowing services from a scope of the running host. All
 * tests in the class share one AppFactory and its database, so the audit and dashboard checks
 * compare against counts read before or alongside the action rather than fixed totals.
 */
using System.Net;
using System.Text.RegularExpressions;
using Bunit;
using ExchangeReportPlus.Host;
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Components.Pages;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Database;
using ExchangeReportPlus.Modules.DesignSystem;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Tests;

public sealed class ShellTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// Posted by every sign-in here; tests that expect success rely on the host accepting this
    /// pair.
    /// </summary>
    internal const string User = @"REPORTEX\admin", Password = "ReportEx!2026";

    /// <summary>Posts the sign-in form the way the login page does (token from the page, cookies kept).</summary>
    internal static async Task<(HttpClient Client, HttpResponseMessage Response)> SignInAsync(
        WebApplicationFactory<Program> app, string password = Password, string returnUrl = "", string? token = null)
    {
        // Redirects are not followed, so callers can assert on the Location header of the login
        // response itself.
        var client = app.CreateClient(new() { AllowAutoRedirect = false });
        var html = await client.GetStringAsync("/login");
        // A null token means the real one is scraped from the page; passing a value (such as
        // "bad-token") replaces it to simulate a stale form.
        token ??= Regex.Match(html, "__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        var response = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = User, ["password"] = password, ["returnUrl"] = returnUrl, ["__RequestVerificationToken"] = token
        }));
        return (client, response);
    }

    /// <summary>
    /// Reads with a fresh context and no tracking, so each call sees rows written by the host since
    /// the last call.
    /// </summary>
    private List<ApplicationAuditLog> Audit(string action)
    {
        using var db = app.NewDb();
        return db.ApplicationAuditLogs.AsNoTracking().Where(x => x.Action == action).ToList();
    }

    [Fact]
    public async Task Good_account_goes_back_to_ReturnUrl_and_is_audited_as_that_user()
    {
        // Other tests in the shared fixture also log in, so the check is the difference of one,
        // not an absolute count.
        var before = Audit("Login").Count;
        var (client, response) = await SignInAsync(app, returnUrl: "/audit");
        Assert.Equal("/audit", response.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/audit")).StatusCode);
        var logins = Audit("Login");
        Assert.Equal(before + 1, logins.Count);
        Assert.Contains(logins, l => l.User == User && l.Status == "Success");
    }

    [Fact]
    public async Task Wrong_password_returns_to_login_with_the_message()
    {
        // The positional arguments are the password and the returnUrl.
        var (client, response) = await SignInAsync(app, "wrong", "/settings");
        var location = response.Headers.Location!.OriginalString;
        Assert.StartsWith("/login?error=", location);
        // The original ReturnUrl is carried, URL-encoded, onto the login redirect so a retry can
        // still return there.
        Assert.Contains("ReturnUrl=%2Fsettings", location);
        Assert.Contains("Invalid username or password.", await client.GetStringAsync(location));
    }

    [Theory]
    [InlineData("//evil.example/x", "bad-token", "/login?error=Unable%20to%20sign%20in")] // stale form: the friendly message
    [InlineData("//evil.example/x", null, "/")] // another host is never followed
    [InlineData("/\\evil.example", null, "/")]
    public async Task Sign_in_rules(string returnUrl, string? token, string expectedStart)
    {
        var (_, response) = await SignInAsync(app, returnUrl: returnUrl, token: token);
        // Each row expects a Location that starts with the given prefix: a rejected token lands on
        // the login error, and off-site return URLs fall back to the root.
        Assert.StartsWith(expectedStart, response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Sign_out_goes_to_login_and_is_audited()
    {
        var (client, _) = await SignInAsync(app);
        var before = Audit("Logout").Count;
        var response = await client.GetAsync("/account/logout");
        Assert.Equal("/login", response.Headers.Location!.OriginalString);
        Assert.Equal(before + 1, Audit("Logout").Count);
        // After logout the cookie no longer authenticates, so the root redirects back to login.
        Assert.StartsWith("http://localhost/login?ReturnUrl=", (await client.GetAsync("/")).Headers.Location!.ToString());
    }

    [Theory]
    [InlineData("/", "Dashboard", "Dashboard")]
    [InlineData("/instances", "Exchange Instances", "Exchange Instances")]
    [InlineData("/results", "Reports History", "Reports History")]
    [InlineData("/audit", "Audit Logs", "Audit Logs")]
    [InlineData("/errors", "Application Errors", "Application Errors")]
    [InlineData("/marketplace", "Marketplace", "Marketplace")]
    [InlineData("/settings", "Settings", "Settings")]
    public async Task Each_page_shows_its_title_and_breadcrumbs_in_the_shell(string path, string title, string crumb)
    {
        var (client, _) = await SignInAsync(app);
        var html = await client.GetStringAsync(path);
        Assert.Contains($">{title}</h5>", html);
        // The crumb may be wrapped in a link or be plain text inside the breadcrumb item.
        Assert.Matches($"breadcrumb-item[^>]*>(<a[^>]*>)?{crumb}<", html);
        Assert.Contains("href=\"/audit\"", html); // the side menu
    }

    [Fact]
    public async Task Shell_opens_the_user_menu_shows_toasts_and_opens_View_All_Reports()
    {
        await using var scope = app.Services.CreateAsyncScope();
        await using var ctx = new BunitContext();
        // Loose mode makes JS calls the layout issues return defaults instead of failing the
        // render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.AddAuthorization().SetAuthorized(User);
        // Services not registered in the bUnit container resolve from the host scope, so the
        // layout gets the app's real services.
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var cut = ctx.Render<MainLayout>(p => p.Add(x => x.Body, (RenderFragment)(b => b.AddContent(0, "body"))));

        cut.Soon(() => cut.Find(".erp-topbar-user .btn-icon-mobile")).Click();
        var menu = cut.Soon(() => cut.Find(".erp-user-menu"));
        Assert.Equal("/settings /marketplace", string.Join(" ", menu.QuerySelectorAll("a").Select(a => a.GetAttribute("href"))));
        menu.QuerySelectorAll("button").Single(b => b.TextContent == "Sign out").Click();
        // Sign out navigates to the logout endpoint; the bUnit navigation manager records the URI
        // instead of leaving the page.
        cut.Soon(() => Assert.EndsWith("/account/logout", ctx.Services.GetRequiredService<NavigationManager>().Uri));

        // The toast service comes from the same scope the layout's services fall back to.
        scope.ServiceProvider.GetRequiredService<ToastService>().Success("Saved it.");
        cut.WaitForAssertion(() => Assert.Contains("Saved it.", cut.Find(".erp-toast-container").TextContent));

        cut.Soon(() => cut.FindAll("#kt_aside a").First(a => a.TextContent.Contains("View All Reports"))).Click();
        cut.WaitForAssertion(() => Assert.Contains("View All Reports", cut.Find(".modal-title").TextContent));
    }

    [Fact]
    public async Task Dashboard_shows_the_figures_of_runs_instances_and_errors()
    {
        // One timestamp anchors both the seeded rows and the windows checked below, so boundary
        // cases do not drift while the test runs.
        var now = DateTimeOffset.UtcNow;
        // A unique name keeps this test's rows apart from rows other tests add to the shared
        // database.
        var name = "Report " + Guid.NewGuid().ToString("N")[..8];
        using (var db = app.NewDb())
        {
            void Run(string status, double daysAgo) => db.ReportExecutions.Add(new ReportExecution
            {
                Id = Guid.NewGuid(), ReportName = name, Status = status, StartedUtc = now.AddDays(-daysAgo)
            });
            void Error(double daysAgo) => db.ApplicationErrorLogs.Add(new ApplicationErrorLog
            {
                Id = Guid.NewGuid(), OccurredUtc = now.AddDays(-daysAgo), Source = "Logger", Severity = "Error", Category = "t", Message = name
            });
            // Runs at 6.9 and 7.1 days sit on either side of a seven-day boundary.
            Run("Completed", 0); Run("Completed", 0); Run("Failed", 6.9); Run("Failed", 7.1);
            Error(0); Error(2.9); Error(3.1);
            db.SaveChanges();
        }

        using var scope = app.Services.CreateScope();
        await using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var cut = ctx.Render<Dashboard>();
        // The dashboard loads asynchronously; the markup is compared only after the loading text
        // is gone.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Loading", cut.Markup));
        var stats = await scope.ServiceProvider.GetRequiredService<DashboardStatsService>().GetAsync();
        using (var db = app.NewDb())
        {
            // Expected values are recounted from the whole table because the shared database holds
            // rows from other tests.
            Assert.Equal(db.ExchangeInstances.Count(), stats.ExchangeInstancesTotal);
            Assert.Equal(db.ExchangeInstances.Count(x => x.IsEnabled), stats.ExchangeInstancesEnabled);
            var errors = db.ApplicationErrorLogs.AsNoTracking().AsEnumerable().Select(e => e.OccurredUtc).ToList();
            // "Today" is the current UTC calendar date, not the last 24 hours.
            Assert.Equal(errors.Count(t => t.UtcDateTime.Date == DateTime.UtcNow.Date), stats.ErrorsToday);
            Assert.Equal(errors.Count(t => t >= now.AddDays(-3)), stats.ErrorsLast3Days);
        }
        Assert.Contains((name, 2), stats.TopReports);
        Assert.Contains((name, 1), stats.TopFailedReports);
        Assert.Contains($"{stats.ErrorsLast3Days} in the last 72 hours", cut.Markup);
        Assert.Contains($"{stats.RunsLast7Days} in the last 7 days", cut.Markup);
    }

    [Fact]
    public async Task Unknown_pages_show_not_found_and_failures_show_the_request_id()
    {
        var anonymous = app.CreateClient(new() { AllowAutoRedirect = false });
        // The not-found page is served without signing in.
        Assert.Contains("Page not found", await anonymous.GetStringAsync("/not-found"));
        var (client, _) = await SignInAsync(app);
        var missing = await client.GetAsync("/no-such-page");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("Page not found", await missing.Content.ReadAsStringAsync());

        // A form post without its multipart boundary fails while the form is read: an unhandled exception.
        var failed = await client.PostAsync("/account/login", new StringContent("x", null, "multipart/form-data"));
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        // The request ID shown is a W3C traceparent, version "00" followed by a 32-hex-digit trace
        // ID.
        Assert.Matches("Request ID:</strong> <code>00-[0-9a-f]{32}-", await failed.Content.ReadAsStringAsync());
    }

    [Fact]
    public void The_app_starts_again_on_the_same_database()
    {
        List<(string, bool)> Instances()
        {
            using var db = app.NewDb();
            return db.ExchangeInstances.AsNoTracking().AsEnumerable().OrderBy(x => x.Name).Select(x => (x.Name, x.IsDefault)).ToList();
        }
        // Reading Services forces the first host to build and run its startup work.
        _ = app.Services; // first start
        var before = Instances();
        // The empty configuration produces a second host against the same database.
        using var second = app.WithWebHostBuilder(_ => { });
        _ = second.Services; // EnsureCreated, EnsureColumns, seed and cleanup run again
        // Identical name and default lists show the second startup added and changed nothing.
        Assert.Equal(before, Instances());
        // Item2 is IsDefault; exactly two seeded instances are flagged default.
        Assert.Equal(2, before.Count(x => x.Item2));
    }
}
