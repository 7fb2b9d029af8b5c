/*
 * Tracks whether the view-all-reports modal is open. Open and Close raise Changed only when the
 * state actually flips, so repeated calls notify no one.
 */
namespace ExchangeReportPlus.Host.Services;

public sealed class ViewAllReportsModalState
{
    public bool IsOpen { get; private set; }

    public event Action? Changed;

    public void Open()
    {
        if (IsOpen) return;
        IsOpen = true;
        Changed?.Invoke();
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        Changed?.Invoke();
    }
}
