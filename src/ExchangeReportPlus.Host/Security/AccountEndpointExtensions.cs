/*
 * Maps the form-post login and the logout endpoints. Login passes the form fields to AuthService.
 * On success it writes an audit entry and redirects to returnUrl, but only if IsLocalUrl accepts
 * it; otherwise it redirects to "/". On failure it redirects back to /login with an escaped error
 * text and, when local, the return URL. Logout reads the user name before signing out and writes
 * an audit entry only when that name is non-empty.
 */
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Modules.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ExchangeReportPlus.Host.Security;

public static class AccountEndpointExtensions
{
    public static WebApplication MapAccountEndpoints(this WebApplication app)
    {
        app.MapPost("/account/login", async (
            HttpContext context,
            AuthService auth,
            AuditLogService audit,
            IFormCollection form) =>
        {
            var username = form["username"].ToString();
            var password = form["password"].ToString();
            // The flag is true only when the field is present and equals "on" (the HTML checkbox
            // default) or "true". Any other value, or a missing field, gives false.
            var rememberMe = form.TryGetValue("rememberMe", out var remember) && (remember == "on" || remember == "true");
            var returnUrl = form["returnUrl"].ToString();

            var result = await auth.SignInAsync(username, password, rememberMe);

            switch (result)
            {
                case SignInResult.Success:
                    await audit.AppendAsync(
                        AuditAction.Login,
                        AuditStatus.Success,
                        "Login",
                        "Signed in with Windows credentials");

                    var target = IsLocalUrl(returnUrl) ? returnUrl : "/";
                    return Results.Redirect(target, permanent: false);

                default:
                    // Only AntiforgeryInvalid gets its own text. Every other non-success result
                    // shows the same message, whichever credential was wrong.
                    var errorText = result switch
                    {
                        SignInResult.AntiforgeryInvalid => "Unable to sign in. Please refresh the page and try again.",
                        _ => "Invalid username or password."
                    };
                    // Both parts are URI-escaped so that spaces and '&' in the text or the return
                    // URL cannot break the query string.
                    return Results.Redirect("/login?error=" + Uri.EscapeDataString(errorText) +
                                            (IsLocalUrl(returnUrl) ? "&ReturnUrl=" + Uri.EscapeDataString(returnUrl) : string.Empty),
                        permanent: false);
            }
            // AuthService checks the token itself, so a stale form gets the message above, not a 400.
        }).AllowAnonymous().DisableAntiforgery();

        app.MapGet("/account/logout", async (
            HttpContext context,
            AuthService auth,
            AuditLogService audit) =>
        {
            var userName = context.User.Identity?.Name;
            await auth.SignOutAsync();
            if (!string.IsNullOrEmpty(userName))
            {
                await audit.AppendAsync(
                    AuditAction.Logout,
                    AuditStatus.Success,
                    "Login",
                    "Signed out",
                    userName);
            }
            return Results.Redirect("/login", permanent: false);
        }).AllowAnonymous();

        return app;
    }

    internal static bool IsLocalUrl(this string? url)
    {
        return !string.IsNullOrWhiteSpace(url)
            && url.StartsWith('/')
            && !url.StartsWith("//", StringComparison.Ordinal)
            && !url.StartsWith("/\\", StringComparison.Ordinal);
    }
}
