using System.Security.Claims;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using WindowsAccounts;

namespace ExchangeReportPlus.Modules.Auth;

public enum SignInResult
{
    Success,
    InvalidCredentials,
    AntiforgeryInvalid
}

/// <summary>
/// Signs Windows accounts in and out with the auth cookie of the current request.
/// </summary>
public sealed class AuthService(IHttpContextAccessor httpContextAccessor, IAntiforgery antiforgery, WindowsAccountStore accounts)
{
    public async Task<SignInResult> SignInAsync(string username, string password, bool rememberMe)
    {
        var context = httpContextAccessor.HttpContext!;
        if (!await antiforgery.IsRequestValidAsync(context))
            return SignInResult.AntiforgeryInvalid;

        var name = accounts.Validate(username, password);
        if (name is null)
            return SignInResult.InvalidCredentials;

        var principal = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, name)], CookieAuthenticationDefaults.AuthenticationScheme));
        await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal,
            new AuthenticationProperties { IsPersistent = rememberMe });
        // The cookie only counts from the next request; this request's audit entry needs the user now.
        context.User = principal;
        return SignInResult.Success;
    }

    public Task SignOutAsync() =>
        httpContextAccessor.HttpContext!.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
}
