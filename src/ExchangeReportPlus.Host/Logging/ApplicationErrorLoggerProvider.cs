/*
 * Persists Error and Critical log entries through ApplicationErrorLogService, resolving that
 * service from a new async DI scope for each entry. Log filters by level and category, formats the
 * message, then starts the write without awaiting it. Any exception thrown during the write is
 * swallowed.
 */
using ExchangeReportPlus.Infrastructure.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ExchangeReportPlus.Host.Logging;

public sealed class ApplicationErrorLoggerProvider(IServiceScopeFactory scopeFactory) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
        => new ApplicationErrorLogger(categoryName, scopeFactory);

    public void Dispose()
    {
    }

    private sealed class ApplicationErrorLogger(string category, IServiceScopeFactory scopes) : ILogger
    {
        /// <summary>
        /// Matching is by ordinal prefix, so every sub-category under these two namespaces is
        /// skipped as well.
        /// </summary>
        private static bool SkipCategory(string c) =>
            c.StartsWith("Microsoft.EntityFrameworkCore", StringComparison.Ordinal) ||
            c.StartsWith("Microsoft.AspNetCore.Diagnostics", StringComparison.Ordinal);

        public IDisposable BeginScope<TState>(TState state) => null!;

        public bool IsEnabled(LogLevel logLevel) =>
            logLevel is LogLevel.Error or LogLevel.Critical;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            if (SkipCategory(category))
            {
                return;
            }

            var message = formatter(state, exception);
            // The task is discarded, so Log returns before the entry is stored. PersistSafe
            // catches every exception, which means the discarded task never faults.
            _ = PersistSafe(logLevel, category, message, exception);
        }

        private async Task PersistSafe(LogLevel level, string cat, string message, Exception? exception)
        {
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                var svc = scope.ServiceProvider.GetRequiredService<ApplicationErrorLogService>();
                await svc.AppendFromLoggerAsync(level, cat, message, exception);
            }
            catch
            {
                // never fail application logging
            }
        }
    }
}
