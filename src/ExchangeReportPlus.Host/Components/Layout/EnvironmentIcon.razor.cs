/*
 * Renders a square logo span for a report's environment, picking the Exchange Server or Microsoft
 * 365 image and a matching tooltip and accessible label from the Category string.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ExchangeReportPlus.Host.Components.Layout;

/// <summary>
/// Simple Exchange / Microsoft 365 logo rendered next to report nav entries.
/// </summary>
public class EnvironmentIcon : ComponentBase
{
    /// <summary>OnPrem or ExchangeOnline.</summary>
    [Parameter, EditorRequired]
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Pixel value used for both width and height, so the logo stays square.
    /// </summary>
    [Parameter]
    public int Size { get; set; } = 14;

    /// <summary>
    /// Only the exact string "OnPrem" selects Exchange Server; any other value, including the empty
    /// default, falls back to Exchange Online.
    /// </summary>
    private string Title => Category == "OnPrem" ? "Exchange Server" : "Exchange Online";

    private string IconSrc => Category == "OnPrem"
        ? "/images/nav/exchange-server.svg"
        : "/images/nav/microsoft-365.svg";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "erp-report-nav-icon erp-brand-nav-icon erp-brand-nav-icon--logo");
        builder.AddAttribute(2, "title", Title);
        builder.AddAttribute(3, "role", "img");
        builder.AddAttribute(4, "aria-label", Title);

        builder.OpenElement(5, "img");
        builder.AddAttribute(6, "src", IconSrc);
        // The valueless alt and aria-hidden mark the image as decorative, so screen readers use
        // the outer span's role and aria-label instead.
        builder.AddAttribute(7, "alt");
        builder.AddAttribute(8, "width", Size);
        builder.AddAttribute(9, "height", Size);
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.CloseElement();

        builder.CloseElement();
    }
}
