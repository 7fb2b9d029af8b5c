using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ExchangeReportPlus.Host.Components.Layout;

public class ReconnectModal : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "script");
        __builder.AddAttribute(1, "type", "module");
        // Assets maps the logical path to the URL actually served. The script reference therefore
        // follows the app's asset mapping rather than a hard-coded path. The script lives in wwwroot:
        // the SDK takes a collocated .razor.js only beside a .razor file, and this component has none.
        __builder.AddAttribute(2, "src", Assets["js/reconnect-modal.js"]);
        __builder.AddAttribute(3, "b-1no6wrewmb");
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n\r\n");
        // The ids and the *-visible class names are the hooks the reconnect script uses, so
        // renaming one silently breaks that state. The seconds span starts empty and is filled in
        // at run time. data-nosnippet keeps this text out of search-engine snippets.
        __builder.AddMarkupContent(5, "<dialog id=\"components-reconnect-modal\" data-nosnippet b-1no6wrewmb><div class=\"components-reconnect-container\" b-1no6wrewmb><div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-1no6wrewmb><div b-1no6wrewmb></div>\r\n            <div b-1no6wrewmb></div></div>\r\n        <p class=\"components-reconnect-first-attempt-visible\" b-1no6wrewmb>\r\n            Rejoining the server...\r\n        </p>\r\n        <p class=\"components-reconnect-repeated-attempt-visible\" b-1no6wrewmb>\r\n            Rejoin failed... trying again in <span id=\"components-seconds-to-next-attempt\" b-1no6wrewmb></span> seconds.\r\n        </p>\r\n        <p class=\"components-reconnect-failed-visible\" b-1no6wrewmb>\r\n            Failed to rejoin.<br b-1no6wrewmb>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-reconnect-button\" class=\"components-reconnect-failed-visible\" b-1no6wrewmb>\r\n            Retry\r\n        </button>\r\n        <p class=\"components-pause-visible\" b-1no6wrewmb>\r\n            The session has been paused by the server.\r\n        </p>\r\n        <p class=\"components-resume-failed-visible\" b-1no6wrewmb>\r\n            Failed to resume the session.<br b-1no6wrewmb>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-resume-button\" class=\"components-pause-visible components-resume-failed-visible\" b-1no6wrewmb>\r\n            Resume\r\n        </button></div></dialog>");
    }
}
