using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ExchangeReportPlus.Host.Components.Shared;

// Wraps a page's action menus so that only one menu is open at a time.
// Opening a menu (or clicking outside any menu) closes whichever menu was open. All AppActionMenus on the
// page inherit this cascading value, so the grouping is automatic - no per-menu wiring needed.
public class ActionMenuGroup : ComponentBase
{
    /// <summary>
    /// Id of the one open menu, or null when none is open. Only one id is held, so opening one menu
    /// closes any other.
    /// </summary>
    private string? _openId;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<ActionMenuGroup>>(0);
        builder.AddAttribute(1, "Value", this);
        // Fixed because the group instance itself never changes, so descendants skip change
        // tracking for this value.
        builder.AddAttribute(2, "IsFixed", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, ChildContent)));
        builder.CloseComponent();
    }

    public bool IsOpen(string id) => _openId == id;

    public void Toggle(string id)
    {
        // Toggling the open menu's id closes it; any other id replaces the open one, closing the
        // previous menu.
        _openId = _openId == id ? null : id;
        // Re-renders the group so every menu below it rereads IsOpen, not just the one that was
        // clicked.
        StateHasChanged();
    }

    public void CloseAll()
    {
        // Closing an already-closed group needs no re-render.
        if (_openId is null)
        {
            return;
        }

        _openId = null;
        StateHasChanged();
    }
}
