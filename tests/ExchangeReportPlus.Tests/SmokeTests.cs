/*
 * Checks that an anonymous request for a protected page is redirected to login, with the ReturnUrl
 * preserved.
 */
namespace ExchangeReportPlus.Tests;

public sealed class SmokeTests(AppFactory app) : IClassFixture<AppFactory>
{
    [Fact]
    public async Task A_signed_out_page_redirects_to_login()
    {
        // Without auto-redirect, the 302 and its Location stay visible.
        var client = app.CreateClient(new() { AllowAutoRedirect = false });
        var response = await client.GetAsync("/instances");
        Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("http://localhost/login?ReturnUrl=", response.Headers.Location!.ToString());
    }
}
