/*
 * Renders a fixed English-only language dropdown, followed by a clickable user button that raises
 * the parent's OnUserClick. Inside the button, an AuthorizeView shows a "Hi," greeting, a short
 * display name and a one-letter avatar to signed-in users. No NotAuthorized content is given, so
 * anonymous users see an empty button. Both the name and the initial come from the identity name
 * through GetShortName.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Shared;

public class AppTopbar : ComponentBase
{
    [Parameter] public EventCallback OnUserClick { get; set; }

    /// <summary>
    /// Raw markup with no Blazor event handlers; its only language entry is English.
    /// </summary>
    private const string LanguageMenuMarkup =
        "<div class=\"dropdown\"><div class=\"topbar-item\" data-toggle=\"dropdown\" data-offset=\"10px,0px\"><div class=\"btn btn-icon btn-clean btn-dropdown btn-lg mr-1\"><img class=\"h-20px w-20px rounded-sm\" src=\"dist/assets/media/svg/flags/226-united-states.svg\" alt=\"EN\"></div></div>\r\n" +
        "    <div class=\"dropdown-menu p-0 m-0 dropdown-menu-anim-up dropdown-menu-sm dropdown-menu-right\"><ul class=\"navi navi-hover py-4\"><li class=\"navi-item\"><a href=\"#\" class=\"navi-link\"><span class=\"symbol symbol-20 mr-3\"><img src=\"dist/assets/media/svg/flags/226-united-states.svg\" alt></span>\r\n" +
        "                    <span class=\"navi-text\">English</span></a></li></ul></div></div>\r\n\r\n";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, LanguageMenuMarkup);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "topbar-item");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "btn btn-icon btn-icon-mobile w-auto btn-clean d-flex align-items-center btn-lg px-2");
        // Wrapping the parent's callback with this component as receiver makes a click anywhere on
        // the div invoke it.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnUserClick));
        builder.AddAttribute(6, "style", "cursor:pointer;");

        builder.OpenComponent<AuthorizeView>(7);
        builder.AddAttribute(8, nameof(AuthorizeView.Authorized), (RenderFragment<AuthenticationState>)(context => inner =>
        {
            // Identity or its name may be null; GetShortName turns that into "User".
            var name = context.User.Identity?.Name;

            inner.AddMarkupContent(9, "<span class=\"text-muted font-weight-bold font-size-base d-none d-md-inline mr-1\">Hi,</span>\r\n                ");

            inner.OpenElement(10, "span");
            inner.AddAttribute(11, "class", "text-dark-50 font-weight-bolder font-size-base d-none d-md-inline mr-3");
            inner.AddContent(12, GetShortName(name));
            inner.CloseElement();

            inner.AddMarkupContent(13, "\r\n                ");

            inner.OpenElement(14, "span");
            inner.AddAttribute(15, "class", "symbol symbol-lg-35 symbol-25 symbol-light-success");
            inner.OpenElement(16, "span");
            inner.AddAttribute(17, "class", "symbol-label font-size-h5 font-weight-bold");
            inner.AddContent(18, GetInitial(name));
            inner.CloseElement();
            inner.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private static string GetShortName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "User";
        var backslash = name.IndexOf('\\');
        if (backslash >= 0 && backslash < name.Length - 1) return name[(backslash + 1)..];
        var at = name.IndexOf('@');
        if (at > 0) return name[..at];
        return name;
    }

    /// <summary>
    /// Uppercases the first character of the short name with the invariant culture, so "user1"
    /// gives "U", and a missing name gives "U" from "User".
    /// </summary>
    private static string GetInitial(string? name)
    {
        var n = GetShortName(name);
        return n.Length > 0 ? char.ToUpperInvariant(n[0]).ToString() : "?";
    }
}
