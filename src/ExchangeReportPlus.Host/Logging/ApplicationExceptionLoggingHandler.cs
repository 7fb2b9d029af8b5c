using ExchangeReportPlus.Infrastructure.Diagnostics;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ExchangeReportPlus.Host.Logging;

/// <summary>
/// Persists <b>unhandled</b> exceptions from minimal API / MVC pipelines. Blazor interactive component
/// rendering uses the Blazor circuit path; see <see cref="ApplicationErrorLoggerProvider"/>.
/// </summary>
public sealed class ApplicationExceptionLoggingHandler(
    IServiceScopeFactory scopeFactory,
    ILogger<ApplicationExceptionLoggingHandler> log)
    : IExceptionHandler
{
    /// <summary>
    /// Uses a fresh scope, so persisting does not depend on the request's services or their state
    /// after the failure.
    /// </summary>
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var svc = scope.ServiceProvider.GetRequiredService<ApplicationErrorLogService>();
            // The user name is recorded only for authenticated requests. The path is the failing
            // one: Request.Path already holds the /Error re-execution path here.
            await svc.AppendFromExceptionAsync(
                exception,
                requestContext: new ApplicationErrorRequestContext(
                    httpContext.TraceIdentifier,
                    httpContext.Features.Get<IExceptionHandlerPathFeature>()?.Path,
                    httpContext.Request.Method,
                    (httpContext.User.Identity?.IsAuthenticated ?? false) ? httpContext.User.Identity?.Name : null),
                defaultCategory: "UnhandledException",
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            // If the error store itself fails, it goes to the normal log instead, and the original
            // exception still reaches later handlers.
            log.LogWarning(ex, "Could not persist application error log for unhandled exception.");
        }

        // false: continue to other handlers / default exception middleware (UseExceptionHandler)
        return false;
    }
}
