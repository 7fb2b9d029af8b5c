/*
 * Registers cookie sign-in with a login page, a fallback policy that requires a signed-in user for
 * every endpoint not marked anonymous, and the services the sign-in flow uses. The extension
 * method then adds the authentication and authorization middleware to the pipeline.
 */
using ExchangeReportPlus.Shared.Abstractions;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using WindowsAccounts;

namespace ExchangeReportPlus.Modules.Auth;

public sealed class AuthModule : IModule
{
    public void Register(IServiceCollection services, IConfiguration? configuration)
    {
        // The challenge sends the user to /login?ReturnUrl=... (ReturnUrl is the default parameter).
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(o => o.LoginPath = "/login");
        // Everything needs a signed-in user unless marked anonymous.
        services.AddAuthorization(o => o.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());
        services.AddCascadingAuthenticationState();
        services.AddHttpContextAccessor();
        // One account store for the whole process, reading windows-accounts.json from the folder
        // of the app's binaries.
        services.AddSingleton(new WindowsAccountStore(Path.Combine(AppContext.BaseDirectory, "windows-accounts.json")));
        services.AddScoped<AuthService>();
    }
}

public static class AuthModuleApplicationBuilderExtensions
{
    public static WebApplication UseAuthModule(this WebApplication app)
    {
        // Authentication must run before authorization so that the fallback policy sees the user
        // from the cookie.
        app.UseAuthentication();
        app.UseAuthorization();
        return app;
    }
}
