/*
 * Renders a "Click here" link to the settings page followed by " to activate license.", with no
 * wrapping element, so it flows inline in its host.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ExchangeReportPlus.Host.Components.Shared;

public class LicenseBannerActivatePrompt : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<a href=\"/settings\" class=\"font-weight-bold erp-license-banner-link\">Click here</a>");
        builder.AddContent(1, " to activate license.");
    }
}
