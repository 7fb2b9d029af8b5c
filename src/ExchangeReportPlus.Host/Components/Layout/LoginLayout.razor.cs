/*
 * Provides the page frame for the sign-in screen: a full-viewport flex container holding a static
 * branded side panel and a content column into which the routed page's Body is rendered. The
 * layout keeps no state; it only nests elements and inserts the fixed aside markup before the
 * content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ExchangeReportPlus.Host.Components.Layout;

/// <summary>
/// Unauthenticated layout for the login page.
/// </summary>
public class LoginLayout : LayoutComponentBase
{
    /// <summary>
    /// Inserted raw through AddMarkupContent, so it is not escaped and holds only literal HTML; its
    /// three opening div tags are closed inside the string, which keeps the builder's element
    /// nesting balanced.
    /// </summary>
    private const string AsideMarkup =
        "<div class=\"login-aside erp-login-aside d-flex flex-row-auto bgi-size-cover bgi-no-repeat p-10 p-lg-15\">" +
        "<div class=\"d-flex flex-row-fluid flex-column\">" +
        "<div class=\"flex-column-fluid d-flex flex-column justify-content-start erp-login-aside-copy\">" +
        "<h3 class=\"font-size-h1 mb-5 text-white font-weight-bolder erp-login-aside-title\">\r\n" +
        "                        Exchange Server Reporting\r\n" +
        "                    </h3>\r\n" +
        "                    <p class=\"font-weight-lighter text-white opacity-80 erp-login-aside-subtitle\">\r\n" +
        "                        Centralised reporting for Exchange Server (On-Premises) and Exchange Online.\r\n" +
        "                        Dynamic PowerShell-backed reports with zero code changes.\r\n" +
        "                    </p></div></div></div>\r\n        ";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column flex-root");
        builder.AddAttribute(2, "style", "min-height:100vh;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login login-1 login-signin-on d-flex flex-column flex-lg-row flex-column-fluid bg-white");
        builder.AddAttribute(5, "id", "kt_login");

        builder.AddMarkupContent(6, AsideMarkup);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex flex-column flex-row-fluid position-relative p-7 overflow-hidden erp-login-content h-100");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex-grow-1 d-flex flex-column flex-center mt-30 mt-lg-0");
        // Body is the page using this layout, placed in the innermost of the two content divs.
        builder.AddContent(11, Body);
        builder.CloseElement();

        // Together with the close above, these calls match the four OpenElement calls, innermost
        // first: inner div, content column, kt_login container, outer root.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
