/*
 * Renders a primary action plus an optional button that opens a dropdown of menu items. Open state
 * lives in a cascaded ActionMenuGroup when one exists, otherwise in a local flag. After each
 * render, OnAfterRenderAsync arms a JavaScript helper while the menu is open and disarms it once
 * it closes, handing it a reference through which NotifyDocClick closes the menu.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ExchangeReportPlus.Host.Components.Shared;

public class AppActionMenu : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Random 32-hex-digit id that keys this menu in the group's single open slot and in the arm
    /// and disarm calls, so menus never share open state.
    /// </summary>
    private readonly string _menuId = Guid.NewGuid().ToString("n");
    private ElementReference _root;
    /// <summary>
    /// The reference and _armed move together: the reference is kept only between a successful arm
    /// and the matching disarm or disposal.
    /// </summary>
    private DotNetObjectReference<AppActionMenu>? _dotNetRef;
    private bool _armed;
    private bool _localOpen;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Parameter]
    public RenderFragment? PrimaryAction { get; set; }

    [Parameter]
    public RenderFragment? MenuItems { get; set; }

    // When set, only one of these menus is open at a time (see ActionMenuGroup). Without it, standalone menus
    // fall back to toggling themselves.
    [CascadingParameter]
    public ActionMenuGroup? MenuGroup { get; set; }

    /// <summary>
    /// With a group, open means the group's open id equals this menu's id; otherwise the local flag
    /// decides.
    /// </summary>
    private bool IsOpen => MenuGroup?.IsOpen(_menuId) ?? _localOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-center justify-content-end");
        builder.AddContent(2, PrimaryAction);

        // Without MenuItems no toggle button is rendered, so the menu can never open and no
        // JavaScript arming happens.
        if (MenuItems is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "dropleft ml-1");
            builder.AddElementReferenceCapture(5, value => _root = value);

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "btn btn-sm btn-icon btn-light btn-hover-primary");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
            // Stops the toggle click from bubbling to enclosing elements.
            builder.AddEventStopPropagationAttribute(10, "onclick", true);
            builder.AddAttribute(11, "title", "More actions");
            builder.AddMarkupContent(12, "<i class=\"ki ki-bold-more-ver icon-xs\"></i>");
            builder.CloseElement();

            if (IsOpen)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "dropdown-menu show shadow-sm");
                builder.AddAttribute(15, "style", "min-width:160px;");
                builder.AddEventStopPropagationAttribute(16, "onclick", true);

                // Cascaded into MenuItems so a menu item can close its own menu.
                builder.OpenComponent<CascadingValue<Action>>(17);
                builder.AddAttribute(18, "Value", (Action)CloseMenu);
                builder.AddAttribute(19, "Name", "CloseParentMenu");
                builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => content.AddContent(21, MenuItems)));
                builder.CloseComponent();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The local branch relies on the re-render that follows an event callback created with this
    /// component as receiver; the group path re-renders through Toggle.
    /// </summary>
    private void ToggleMenu()
    {
        if (MenuGroup is not null)
        {
            MenuGroup.Toggle(_menuId);
            return;
        }

        _localOpen = !_localOpen;
    }

    // Cascaded into MenuItems so a menu item can close its own menu without reaching up to the group.
    public void CloseMenu()
    {
        if (MenuGroup is not null)
        {
            MenuGroup.CloseAll();
            return;
        }

        // StateHasChanged is needed because this path is also reached from JavaScript through
        // NotifyDocClick, not only from a Blazor event.
        _localOpen = false;
        StateHasChanged();
    }

    [JSInvokable]
    public void NotifyDocClick() => CloseMenu();

    /// <summary>
    /// Reconciles the JavaScript registration with IsOpen after every render: opening a closed menu
    /// arms once, later renders while open return at the _armed check, and the first render after
    /// closing disarms.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!IsOpen)
        {
            if (_armed)
            {
                try
                {
                    // Interop failures are ignored and state is reset anyway, so the next open
                    // arms again.
                    await JS.InvokeVoidAsync("erpActionMenu.disarm", _menuId);
                }
                catch (InvalidOperationException)
                {
                }
                catch (JSException)
                {
                }

                _dotNetRef?.Dispose();
                _dotNetRef = null;
                _armed = false;
            }

            return;
        }

        if (_armed)
        {
            return;
        }

        _dotNetRef = DotNetObjectReference.Create(this);
        try
        {
            await JS.InvokeVoidAsync("erpActionMenu.arm", _root, _dotNetRef, _menuId);
            // Set only after arm succeeds; on failure the reference is released and the flag stays
            // false, so the next render while open retries.
            _armed = true;
        }
        catch (InvalidOperationException)
        {
            _dotNetRef.Dispose();
            _dotNetRef = null;
        }
        catch (JSException)
        {
            _dotNetRef.Dispose();
            _dotNetRef = null;
        }
    }

    /// <summary>
    /// Disarms if still armed, ignoring any error, then disposes the reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_armed)
        {
            try
            {
                await JS.InvokeVoidAsync("erpActionMenu.disarm", _menuId);
            }
            catch
            {
            }

            _armed = false;
        }

        _dotNetRef?.Dispose();
    }
}
