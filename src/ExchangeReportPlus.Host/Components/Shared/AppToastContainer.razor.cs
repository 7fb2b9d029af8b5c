/*
 * Renders every message held by the injected ToastService as a stack of dismissible toasts and
 * redraws whenever the service raises OnChange. Success and Error messages use an alert-style
 * layout with check or warning icons. All other types use a generic layout whose CSS modifier is
 * the lowercased type name and whose icon comes from GetIcon. The handler is attached in
 * OnInitialized and detached in Dispose, so the service stops calling the component once it is
 * discarded.
 */
using ExchangeReportPlus.Modules.DesignSystem;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Shared;

public class AppToastContainer : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastSvc { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "erp-toast-container");

        foreach (var toast in ToastSvc.Toasts)
        {
            // This branch uses sequence numbers 2–21 and the other uses 22–38, so alert and
            // generic toasts never share a number.
            if (toast.Type is ToastType.Success or ToastType.Error)
            {
                var isSuccess = toast.Type == ToastType.Success;

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "erp-toast erp-toast--alert");
                builder.AddAttribute(4, "role", "alert");

                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "alert alert-custom " + (isSuccess ? "alert-light-success" : "alert-light-danger") + " mb-0 p-4");

                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "alert-icon");
                builder.OpenElement(9, "i");
                builder.AddAttribute(10, "class", (isSuccess ? "flaticon2-check-mark text-success" : "flaticon-warning text-danger") + " icon-nm");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "alert-text font-weight-bold");
                builder.AddContent(14, toast.Text);
                builder.CloseElement();

                RenderCloseButton(builder, 16, toast);

                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(22, "div");
                // For example, a Warning toast gets the class erp-toast--warning.
                builder.AddAttribute(23, "class", "erp-toast erp-toast--" + toast.Type.ToString().ToLower());

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "erp-toast__icon");
                builder.OpenElement(26, "i");
                builder.AddAttribute(27, "class", GetIcon(toast.Type));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "erp-toast__body");
                builder.AddContent(31, toast.Text);
                builder.CloseElement();

                RenderCloseButton(builder, 33, toast);

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderCloseButton(RenderTreeBuilder builder, int seq, ToastMessage toast)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "type", "button");
        builder.AddAttribute(seq + 2, "class", "erp-toast__close");
        // The toast is captured per iteration, so each button removes only its own message by Id.
        // Because the callback's receiver is this component, the container re-renders once the
        // handler returns.
        builder.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToastSvc.Remove(toast.Id)));
        builder.AddAttribute(seq + 4, "aria-label", "Close");
        builder.AddMarkupContent(seq + 5, "<i class=\"ki ki-close icon-xs\"></i>");
        builder.CloseElement();
    }

    protected override void OnInitialized()
        => ToastSvc.OnChange += Refresh;

    public void Dispose()
        => ToastSvc.OnChange -= Refresh;

    /// <summary>
    /// InvokeAsync dispatches StateHasChanged onto the renderer's context, which is required when
    /// OnChange is raised from another thread.
    /// </summary>
    private void Refresh()
        => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Reached only for types other than Success and Error: Warning gets the warning icon, and
    /// every other type gets the information icon.
    /// </summary>
    private static string GetIcon(ToastType t) => t switch
    {
        ToastType.Warning => "flaticon2-warning icon-md",
        _                 => "flaticon2-information icon-md"
    };
}
