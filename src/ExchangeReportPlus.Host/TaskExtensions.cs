namespace ExchangeReportPlus.Host;

/// <summary>
/// Helpers for firing background tasks with built-in error handling.
/// </summary>
internal static class TaskExtensions
{
    /// <summary>
    /// Fires and forgets a task, logging any unhandled exception to stderr.
    /// Use instead of <c>_ = task;</c> on public API methods.
    /// </summary>
    internal static void AndForget(this Task task) =>
        task.ContinueWith(
            static t => Console.Error.WriteLine($"[AndForget] {t.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
}
