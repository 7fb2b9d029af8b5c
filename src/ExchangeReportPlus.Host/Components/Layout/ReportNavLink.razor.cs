/*
 * Renders one report entry in the navigation menu as a list item wrapping a NavLink to the
 * report's URL. The link content comes from a separate fragment: an environment logo, then a text
 * span with an optional lock icon, an optional Server:/Online: prefix and the report name.
 */
using ExchangeReportPlus.Modules.ReportsCatalog;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace ExchangeReportPlus.Host.Components.Layout;

public class ReportNavLink : ComponentBase
{
    [Parameter, EditorRequired]
    public ReportNavItemDto Item { get; set; } = default!;

    [Parameter]
    public bool ShowEnvironmentPrefix { get; set; }

    /// <summary>
    /// When true, a lock icon is shown before the report name.
    /// </summary>
    [Parameter]
    public bool IsLocked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "menu-item erp-report-nav-item");
        builder.AddAttribute(2, "aria-haspopup", "true");

        builder.OpenComponent<NavLink>(3);
        builder.AddComponentParameter(4, "class", "menu-link");
        builder.AddComponentParameter(5, "href", Item.Url);
        // ChildContent is passed as a RenderFragment delegate, so RenderLinkContent runs when
        // NavLink renders its content, not during this method.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderLinkContent);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderLinkContent(RenderTreeBuilder content)
    {
        content.OpenComponent<EnvironmentIcon>(7);
        // Maps IsOnPrem to the exact strings EnvironmentIcon compares; false yields ExchangeOnline
        // and the Microsoft 365 logo.
        content.AddComponentParameter(8, "Category", Item.IsOnPrem ? "OnPrem" : "ExchangeOnline");
        content.AddComponentParameter(9, "Size", 14);
        content.CloseComponent();

        content.AddMarkupContent(10, "\r\n\r\n        ");

        content.OpenElement(11, "span");
        content.AddAttribute(12, "class", "menu-text");

        if (IsLocked)
        {
            content.AddMarkupContent(13, "<i class=\"la la-lock text-muted mr-1\" title=\"Report locked\"></i>");
        }

        if (ShowEnvironmentPrefix)
        {
            content.OpenElement(14, "span");
            content.AddAttribute(15, "class", "erp-report-nav-prefix");
            content.AddContent(16, Item.IsOnPrem ? "Server:" : "Online:");
            content.CloseElement();
        }

        // Item.Name goes through AddContent, so it is rendered as text; for example, a locked
        // on-premises item with the prefix enabled shows the lock, then "Server:", then the name.
        content.AddContent(17, Item.Name);
        content.CloseElement();
    }
}
