/*
 * Renders the logo image as a link to the site root. The link and image get CSS classes that
 * depend on Variant, plus any CssClass the caller supplies.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ExchangeReportPlus.Host.Components.Shared;

public class BrandLogo : ComponentBase
{
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public BrandLogoVariant Variant { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", "/");
        builder.AddAttribute(2, "class", "brand-logo " + CssClass + " " + VariantClass);

        builder.OpenElement(3, "img");
        builder.AddAttribute(4, "src", "branding/reportex-logo.png?v=7");
        builder.AddAttribute(5, "alt", "ReportEx");
        builder.AddAttribute(6, "class", "erp-brand-logo-img " + VariantImgClass);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Login and Header each add their own link modifier class; any other value adds nothing.
    /// </summary>
    private string VariantClass => Variant switch
    {
        BrandLogoVariant.Login => "erp-brand-logo--login",
        BrandLogoVariant.Header => "erp-brand-logo--header",
        _ => string.Empty
    };

    /// <summary>
    /// Only Header changes the image styling; Login affects only the link.
    /// </summary>
    private string VariantImgClass => Variant switch
    {
        BrandLogoVariant.Header => "erp-brand-logo-img--header",
        _ => string.Empty
    };
}
