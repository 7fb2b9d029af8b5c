using ExchangeReportPlus.Host;
using Microsoft.JSInterop;

namespace ExchangeReportPlus.Modules.DesignSystem.Components;

/// <summary>
/// Keeps the browser tab title. HeadOutlet renders only with the first response, so later titles
/// are written to document.title over JS interop.
/// </summary>
public sealed class TabTitleService(IJSRuntime js)
{
    public string Current { get; private set; } = AppBranding.PageTitle(string.Empty);

    /// <summary>Sets the default title without JS (safe while prerendering).</summary>
    public void Reset() => Current = AppBranding.PageTitle(string.Empty);

    public void Set(string title)
    {
        Current = AppBranding.PageTitle(title);
        _ = ApplyAsync();
    }

    public Task ResetForNavigationAsync()
    {
        Reset();
        return ApplyAsync();
    }

    private async Task ApplyAsync()
    {
        try
        {
            await js.SetValueAsync("document.title", Current);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            // No live browser (prerendering or a closed circuit): the rendered title stays.
        }
    }
}
