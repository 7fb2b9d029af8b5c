/*
 * Renders the side menu as one div holding a ul: a Dashboard link, a Configuration heading with an
 * Exchange Instances link, whatever ReportNavPanel renders, then a Logs heading with Audit Logs
 * and Application Errors links. Each link is an li wrapping a NavLink whose child content is a
 * NavMaskIcon image plus a text span. Headings and the whitespace between items are emitted as raw
 * markup strings, so they are fixed text with no parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace ExchangeReportPlus.Host.Components.Layout;

public class NavMenu : ComponentBase
{
    /// <summary>
    /// Sequence numbers here are constants that only rise through the method, including inside the
    /// nested fragments. The renderer diffs frames by them, so reusing or reordering a number
    /// during an edit would pair frames wrongly on re-render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", "kt_aside_menu");
        __builder.AddAttribute(2, "class", "aside-menu my-4");
        __builder.AddAttribute(3, "data-menu-vertical", "1");
        __builder.AddAttribute(4, "data-menu-scroll", "1");
        __builder.AddAttribute(5, "data-menu-dropdown-timeout", "500");
        // The valueless b-f0hfjgh3j5 attribute is the scoped-CSS marker. It appears on each
        // element this method opens and inside each markup string, so rules from the component's
        // isolated stylesheet match them. The anchors NavLink renders itself do not get it, so
        // scoped rules need ::deep to reach those anchors.
        __builder.AddAttribute(6, "b-f0hfjgh3j5");
        __builder.OpenElement(7, "ul");
        __builder.AddAttribute(8, "class", "menu-nav");
        __builder.AddAttribute(9, "b-f0hfjgh3j5");
        __builder.OpenElement(10, "li");
        __builder.AddAttribute(11, "class", "menu-item");
        __builder.AddAttribute(12, "aria-haspopup", "true");
        __builder.AddAttribute(13, "b-f0hfjgh3j5");
        __builder.OpenComponent<NavLink>(14);
        __builder.AddComponentParameter(15, "class", "menu-link");
        __builder.AddComponentParameter(16, "href", "/");
        // Match All marks the root link active only on an exact URL match. With the default prefix
        // matching, "/" would prefix every path and stay highlighted on every page.
        __builder.AddComponentParameter(17, "Match", NavLinkMatch.All);
        // ChildContent is a RenderFragment that NavLink invokes with its own builder, hence
        // __builder2. Its output lands inside the anchor NavLink renders.
        __builder.AddAttribute(18, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<NavMaskIcon>(19);
            __builder2.AddComponentParameter(20, "Src", "/images/nav/dashboard.png");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(21, "\r\n\r\n                ");
            __builder2.AddMarkupContent(22, "<span class=\"menu-text\" b-f0hfjgh3j5>Dashboard</span>");
            }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\r\n\r\n        \r\n\r\n\r\n\r\n        \r\n\r\n        ");
        __builder.AddMarkupContent(24, "<li class=\"menu-section mt-4\" b-f0hfjgh3j5><h4 class=\"menu-text\" b-f0hfjgh3j5>Configuration</h4>\r\n\r\n            <i class=\"menu-icon flaticon-more-v2\" b-f0hfjgh3j5></i></li>\r\n\r\n\r\n\r\n        ");
        __builder.OpenElement(25, "li");
        __builder.AddAttribute(26, "class", "menu-item");
        __builder.AddAttribute(27, "aria-haspopup", "true");
        __builder.AddAttribute(28, "b-f0hfjgh3j5");
        __builder.OpenComponent<NavLink>(29);
        __builder.AddComponentParameter(30, "class", "menu-link");
        // No Match is passed here, so the default prefix rule applies: a URL such as /instances/x
        // also marks this link active.
        __builder.AddComponentParameter(31, "href", "/instances");
        __builder.AddAttribute(32, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<NavMaskIcon>(33);
            __builder2.AddComponentParameter(34, "Src", "/images/nav/exchange-instances.png");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(35, "\r\n                ");
            __builder2.AddMarkupContent(36, "<span class=\"menu-text\" b-f0hfjgh3j5>Exchange Instances</span>");
            }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(37, "\r\n\r\n        \r\n\r\n\r\n\r\n        ");
        // ReportNavPanel gets no parameters here. Its output becomes children of the same ul,
        // between the Exchange Instances item and the Logs heading.
        __builder.OpenComponent<ReportNavPanel>(38);
        __builder.CloseComponent();
        __builder.AddMarkupContent(39, "\r\n\r\n        \r\n\r\n        ");
        __builder.AddMarkupContent(40, "<li class=\"menu-section mt-4\" b-f0hfjgh3j5><h4 class=\"menu-text\" b-f0hfjgh3j5>Logs</h4>\r\n\r\n            <i class=\"menu-icon flaticon-more-v2\" b-f0hfjgh3j5></i></li>\r\n\r\n\r\n\r\n        \r\n\r\n        ");
        __builder.OpenElement(41, "li");
        __builder.AddAttribute(42, "class", "menu-item");
        __builder.AddAttribute(43, "aria-haspopup", "true");
        __builder.AddAttribute(44, "b-f0hfjgh3j5");
        __builder.OpenComponent<NavLink>(45);
        __builder.AddComponentParameter(46, "class", "menu-link");
        __builder.AddComponentParameter(47, "href", "/audit");
        __builder.AddAttribute(48, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<NavMaskIcon>(49);
            __builder2.AddComponentParameter(50, "Src", "/images/nav/audit-logs.png");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(51, "\r\n\r\n                ");
            __builder2.AddMarkupContent(52, "<span class=\"menu-text\" b-f0hfjgh3j5>Audit Logs</span>");
            }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\r\n\r\n        \r\n\r\n\r\n\r\n        \r\n\r\n        ");
        __builder.OpenElement(54, "li");
        __builder.AddAttribute(55, "class", "menu-item");
        __builder.AddAttribute(56, "aria-haspopup", "true");
        __builder.AddAttribute(57, "b-f0hfjgh3j5");
        __builder.OpenComponent<NavLink>(58);
        __builder.AddComponentParameter(59, "class", "menu-link");
        __builder.AddComponentParameter(60, "href", "/errors");
        __builder.AddAttribute(61, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<NavMaskIcon>(62);
            __builder2.AddComponentParameter(63, "Src", "/images/nav/application-errors.png");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(64, "\r\n\r\n                ");
            __builder2.AddMarkupContent(65, "<span class=\"menu-text\" b-f0hfjgh3j5>Application Errors</span>");
            }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        // These two calls close the ul opened at sequence 7 and then the outer div from sequence
        // 0. Each Open must be matched by a Close in this nesting order, or the render tree is
        // malformed.
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
