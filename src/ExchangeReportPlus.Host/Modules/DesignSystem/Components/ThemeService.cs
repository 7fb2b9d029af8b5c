namespace ExchangeReportPlus.Modules.DesignSystem.Components;

/// <summary>
/// The app has one light theme, linked statically by App.razor, so there is nothing to load or
/// release; disposing twice (layout and container) is harmless.
/// </summary>
public sealed class ThemeService : IAsyncDisposable
{
    public void Initialize()
    {
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
