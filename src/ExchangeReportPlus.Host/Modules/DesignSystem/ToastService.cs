namespace ExchangeReportPlus.Modules.DesignSystem;

public enum ToastType
{
    Success,
    Error,
    Warning,
    Info
}

public sealed class ToastMessage(ToastType type, string text)
{
    public Guid Id { get; } = Guid.NewGuid();
    public ToastType Type { get; } = type;
    public string Text { get; } = text;
}

/// <summary>
/// The toasts of one circuit. Each closes itself after a few seconds, so OnChange also fires from
/// a timer thread.
/// </summary>
public sealed class ToastService
{
    private static readonly TimeSpan s_lifetime = TimeSpan.FromSeconds(6);
    private readonly Lock _gate = new();
    private ToastMessage[] _toasts = [];

    /// <summary>A snapshot; the list is replaced, never changed in place, so it can be rendered safely.</summary>
    public IReadOnlyList<ToastMessage> Toasts => _toasts;

    public event Action? OnChange;

    public void Success(string message) => Show(ToastType.Success, message);

    public void Error(string message) => Show(ToastType.Error, message);

    public void Info(string message) => Show(ToastType.Info, message);

    public void Remove(Guid id)
    {
        lock (_gate)
            _toasts = _toasts.Where(t => t.Id != id).ToArray();
        OnChange?.Invoke();
    }

    private void Show(ToastType type, string message)
    {
        var toast = new ToastMessage(type, message);
        lock (_gate)
            _toasts = [.. _toasts, toast];
        OnChange?.Invoke();
        _ = Task.Delay(s_lifetime).ContinueWith(_ => Remove(toast.Id), TaskScheduler.Default);
    }
}
