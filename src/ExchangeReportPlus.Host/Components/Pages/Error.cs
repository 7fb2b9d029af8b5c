/*
 * Renders the application's error page at /Error, open without sign-in. OnInitialized runs first
 * and captures a request identifier and, when the exception-handling middleware re-ran the request
 * here, the exception it recorded. BuildRenderTree then reads both: a title and heading always
 * appear, the identifier appears when one exists, and one of three endings is chosen from the
 * hosting environment and whether an exception was captured.
 */
using System;
using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace ExchangeReportPlus.Host.Components.Pages;

[AllowAnonymous]
[Route("/Error")]
public class Error : ComponentBase
{
    /// <summary>
    /// This is supplied only when the component renders against a live request, so it can be null
    /// and every read uses null-conditional access.
    /// </summary>
    [CascadingParameter]
    private HttpContext? HttpContext { get; set; }

    [Inject]
    private IWebHostEnvironment Env { get; set; } = default!;

    private string? RequestId { get; set; }

    private Exception? CapturedException { get; set; }

    private bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    protected override void OnInitialized()
    {
        // The current diagnostic activity's id is preferred, falling back to the request's trace
        // identifier; if both are missing the value stays null and the request-ID paragraph is
        // hidden.
        RequestId = Activity.Current?.Id ?? HttpContext?.TraceIdentifier;
        // The feature is present only when the exception handler middleware re-executed a failed
        // request; a direct visit yields null.
        CapturedException = HttpContext?.Features.Get<IExceptionHandlerPathFeature>()?.Error;
    }

    /// <summary>
    /// Sequence numbers are fixed literals, unique per call site, so the renderer can diff output
    /// between renders; they must not be computed or reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Error")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h1 class=\"text-danger\">Something went wrong</h1>\r\n");
        builder.AddMarkupContent(5,
            "<p class=\"text-muted\">\r\n    An unexpected error occurred while handling your request. Technical staff can use the request identifier below to match server logs or the Application Errors list.\r\n</p>");

        if (ShowRequestId)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "mb-4");
            builder.AddMarkupContent(8, "<strong>Request ID:</strong> ");
            builder.OpenElement(9, "code");
            // AddContent HTML-encodes this text, unlike the constant markup strings added above.
            builder.AddContent(10, RequestId);
            builder.CloseElement();
            builder.CloseElement();
        }

        // There are three outcomes. Development with an exception shows its details. Any other
        // environment points administrators to the errors list. Development with no exception,
        // such as opening /Error directly, shows the hint at sequence 29.
        if (Env.IsDevelopment() && CapturedException != null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-danger font-weight-normal");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "font-weight-bolder mb-2");
            builder.AddContent(15, CapturedException.GetType().FullName);
            builder.CloseElement();

            builder.AddMarkupContent(16, "\r\n        ");

            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "mb-2");
            builder.AddContent(19, CapturedException.Message);
            builder.CloseElement();

            var inner = CapturedException.InnerException;
            if (inner != null)
            {
                builder.OpenElement(20, "p");
                builder.AddAttribute(21, "class", "mb-2 text-dark-75");
                builder.AddMarkupContent(22, "<strong>Inner:</strong> ");
                builder.AddContent(23, inner.Message);
                builder.CloseElement();
            }

            // StackTrace is null for an exception that was never thrown, so the block is skipped
            // in that case.
            if (!string.IsNullOrWhiteSpace(CapturedException.StackTrace))
            {
                builder.OpenElement(24, "pre");
                builder.AddAttribute(25, "class", "font-size-sm mb-0 mt-3 p-3 bg-white border rounded");
                builder.AddAttribute(26, "style", "max-height:320px;overflow:auto");
                builder.AddContent(27, CapturedException.StackTrace);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else if (!Env.IsDevelopment())
        {
            builder.AddMarkupContent(28,
                "<p class=\"font-size-sm\">\r\n        If you are an administrator, open <a href=\"/errors\">Application Errors</a> and search using the request ID or the time of this failure.\r\n    </p>");
        }
        else
        {
            builder.AddMarkupContent(29,
                "<p class=\"text-muted font-size-sm\">\r\n        No exception details were attached to this response (for example, you opened this page directly). Set <code>ASPNETCORE_ENVIRONMENT=Development</code> and reproduce the failure from another page to see the stack trace here.\r\n    </p>");
        }
    }
}
