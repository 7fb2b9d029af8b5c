/*
 * Renders one dropdown button with an optional icon and a label. A click first closes the
 * enclosing menu through the action AppActionMenu cascades under the name CloseParentMenu, then
 * runs OnClick.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Shared;

public class AppActionMenuItem : ComponentBase
{
    [Parameter]
    public EventCallback OnClick { get; set; }

    [Parameter]
    [EditorRequired]
    public string Label { get; set; } = string.Empty;

    [Parameter]
    public string CssClass { get; set; } = string.Empty;

    [Parameter]
    public string Icon { get; set; } = string.Empty;

    [CascadingParameter(Name = "CloseParentMenu")]
    private Action? CloseParentMenu { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // CssClass is appended after a space, so an empty value just leaves a trailing space.
        builder.AddAttribute(1, "class", "dropdown-item erp-dropdown-action d-flex align-items-center font-weight-bold font-size-sm " + CssClass);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));

        if (!string.IsNullOrWhiteSpace(Icon))
        {
            builder.OpenElement(4, "i");
            builder.AddAttribute(5, "class", Icon + " erp-dropdown-action-icon");
            builder.CloseElement();
        }

        builder.OpenElement(6, "span");
        builder.AddContent(7, Label);
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task HandleClick()
    {
        // Outside an AppActionMenu nothing is cascaded and only OnClick runs; inside one, the menu
        // closes before OnClick is awaited.
        CloseParentMenu?.Invoke();
        await OnClick.InvokeAsync();
    }
}
