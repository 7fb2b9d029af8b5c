/*
 * Renders a menu-icon span whose empty inner span gets the icon address through an inline CSS
 * custom property rather than an img element.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ExchangeReportPlus.Host.Components.Layout;

/// <summary>
/// Mask icon: CSS mask driven by an icon URL, colored by parent via <c>currentColor</c>.
/// </summary>
public class NavMaskIcon : ComponentBase
{
    [Parameter, EditorRequired]
    public string Src { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "svg-icon menu-icon");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "erp-nav-mask-icon");
        // For Src "/images/nav/home.svg" this writes the style "--nav-icon-url:
        // url('/images/nav/home.svg')".
        builder.AddAttribute(4, "style", $"--nav-icon-url: url('{Src}')");
        builder.AddAttribute(5, "role", "img");
        builder.AddAttribute(6, "aria-hidden", "true");
        builder.CloseElement();

        builder.CloseElement();
    }
}
