/*
 * Renders the sign-in page as a plain HTML form that posts the username, password, remember-me
 * flag and return URL to /account/login along with an antiforgery token, so the credential check
 * runs in that endpoint rather than in this component. On initialization it turns the "error"
 * query value into a visible alert. If the user is already signed in, it sends them to the return
 * URL when it is local, or to the root otherwise, with a full page load. BuildRenderTree assembles
 * the header, the optional error and the form from helper methods that share one sequence-number
 * space.
 */
using System.Security.Claims;
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Components.Shared;
using ExchangeReportPlus.Host.Security;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace ExchangeReportPlus.Host.Components.Pages;

/// <summary>
/// Anonymous access lets visitors without a session reach this route.
/// </summary>
[Layout(typeof(LoginLayout))]
[AllowAnonymous]
[Route("/login")]
public class Login : ComponentBase
{
    private string username = string.Empty;
    /// <summary>
    /// A null or whitespace value means RenderError emits nothing.
    /// </summary>
    private string? errorMessage;

    /// <summary>
    /// Bound from the query string and decoded in OnInitializedAsync before display.
    /// </summary>
    [SupplyParameterFromQuery(Name = "error")]
    private string? Error { get; set; }

    /// <summary>
    /// Round-tripped through a hidden form field and also used to redirect users who are already
    /// signed in.
    /// </summary>
    [SupplyParameterFromQuery(Name = "ReturnUrl")]
    private string? ReturnUrl { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, AppBranding.PageTitle("Login"))));
        builder.CloseComponent();
        // Every builder call uses a constant sequence number that is unique within the component,
        // for example 7–12 in RenderHeader and 13–19 in RenderError. The renderer diffs frames by
        // these numbers, so they must stay fixed and must not be reused across the helpers.
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "login-form login-signin w-100");
        builder.AddAttribute(6, "style", "max-width: 400px;");
        RenderHeader(builder);
        RenderError(builder);
        RenderForm(builder);
        builder.CloseElement();
    }

    private static void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-center mb-10 mb-lg-20");
        builder.OpenComponent<BrandLogo>(9);
        builder.AddComponentParameter(10, "CssClass", "d-inline-flex mb-5");
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\r\n        ");
        builder.AddMarkupContent(12, "<p class=\"text-muted font-weight-bold\">Enter your Windows credentials to access reports</p>");
        builder.CloseElement();
    }

    private void RenderError(RenderTreeBuilder builder)
    {
        // Returning early adds no frames at all, so no empty alert container appears.
        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            return;
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "mb-5 alert alert-custom alert-light-danger alert-shadow");
        builder.AddAttribute(15, "role", "alert");
        builder.AddMarkupContent(16, "<div class=\"alert-icon\"><i class=\"flaticon-warning text-danger\"></i></div>\r\n            ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "alert-text font-weight-bold text-danger");
        // AddContent writes the message as encoded text, so a message taken from the query string
        // is shown literally rather than parsed as markup.
        builder.AddContent(19, errorMessage);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "form");
        // A native post instead of a Blazor event handler, so the browser submits directly to the
        // login endpoint.
        builder.AddAttribute(21, "method", "post");
        builder.AddAttribute(22, "action", "/account/login");
        // Emits the hidden antiforgery field that the post to /account/login carries.
        builder.OpenComponent<AntiforgeryToken>(23);
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\r\n        ");

        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "hidden");
        builder.AddAttribute(27, "name", "returnUrl");
        builder.AddAttribute(28, "value", ReturnUrl);
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n\r\n        ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "form-group fv-plugins-icon-container");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "class", "form-control form-control-solid h-auto py-5 px-6");
        builder.AddAttribute(34, "type", "text");
        builder.AddAttribute(35, "name", "username");
        builder.AddAttribute(36, "placeholder", "Windows Account");
        builder.AddAttribute(37, "value", username);
        builder.AddAttribute(38, "autocomplete", "username");
        // A name-only attribute renders the boolean required attribute.
        builder.AddAttribute(39, "required");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n\r\n        ");

        // The password input is static markup and is never given a value, so a re-render never
        // writes a password into the page.
        builder.AddMarkupContent(41, "<div class=\"form-group fv-plugins-icon-container\"><input class=\"form-control form-control-solid h-auto py-5 px-6\" type=\"password\" name=\"password\" placeholder=\"Password\" autocomplete=\"current-password\" required></div>\r\n\r\n        ");
        builder.AddMarkupContent(42, "<div class=\"form-group d-flex flex-wrap justify-content-between align-items-center\"><label class=\"checkbox checkbox-outline checkbox-primary my-3 mb-0\"><input type=\"checkbox\" name=\"rememberMe\" value=\"true\">\r\n                <span class=\"erp-checkbox-glyph\"></span>\r\n                <div class=\"ml-2 text-muted font-weight-normal erp-checkbox-caption\">Remember me</div></label></div>\r\n\r\n        ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "form-group mb-0");
        builder.AddMarkupContent(45, "<button type=\"submit\" class=\"btn btn-primary font-weight-bold px-9 py-4 mt-3 w-100\">\r\n                Sign In\r\n            </button>\r\n            ");
        RenderFooter(builder);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "erp-login-footer text-muted font-size-sm");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "erp-login-footer-company");
        builder.AddContent(50, "© ");
        // Taken from the server's local clock each time the footer renders.
        builder.AddContent(51, DateTime.Now.Year);
        builder.AddContent(52, " ");
        builder.AddContent(53, "Fabrikam Systems Ltd.");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n                ");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "erp-login-footer-release");
        builder.AddContent(57, InstallInfo.ReleaseDateLabel);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Decodes the query value once more after binding, so "Invalid%20login" becomes "Invalid
        // login".
        errorMessage = string.IsNullOrWhiteSpace(Error) ? null : Uri.UnescapeDataString(Error);

        var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        // A null Identity counts as not signed in, so the login form is shown.
        if (authState.User.Identity?.IsAuthenticated == true)
        {
            // ReturnUrl is used only when it passes IsLocalUrl; any other value falls back to the
            // root.
            var target = ReturnUrl.IsLocalUrl() ? ReturnUrl : "/";
            // forceLoad makes the browser issue a full request, so the target page goes through
            // the server pipeline instead of client-side routing.
            Nav.NavigateTo(target!, forceLoad: true);
        }
    }

    /// <summary>
    /// Supplies the release label shown in the footer.
    /// </summary>
    [Inject]
    private ProductInstallInfo InstallInfo { get; set; } = default!;

    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;
}
