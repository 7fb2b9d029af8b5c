/*
 * Renders a pager row with a record summary, a page-size dropdown, First/Previous buttons,
 * numbered page links with ellipses, and Next/Last buttons. The component never changes
 * CurrentPage or PageSize itself. Clicks and selections go to the parent through OnPageChanged and
 * OnPageSizeChanged, and the pager moves only when the parent passes the new values back in as
 * parameters. TotalPages bounds both the numbers from GetPageNumbers and the pages GoToPage
 * accepts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ExchangeReportPlus.Host.Components.Shared;

public class AppPagination : ComponentBase
{
    [Parameter] public int TotalCount      { get; set; }
    [Parameter] public int CurrentPage     { get; set; } = 1;
    [Parameter] public int PageSize        { get; set; } = 10;
    [Parameter] public int[] PageSizeOptions { get; set; } = [10, 25, 50, 100];
    [Parameter] public EventCallback<int> OnPageChanged { get; set; }
    [Parameter] public EventCallback<int> OnPageSizeChanged { get; set; }

    private const string NavButtonClass = "btn btn-icon btn-sm btn-light btn-hover-primary ";

    /// <summary>
    /// Rounds up and never drops below 1, so an empty list still shows one page: 95 records at 10
    /// per page gives 10 pages, and 0 records gives 1.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling((double)TotalCount / PageSize));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-center justify-content-between flex-wrap pt-4 pb-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex align-items-center mb-3");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "text-muted font-size-sm font-weight-bold mr-4");
        if (TotalCount == 0)
        {
            builder.AddContent(6, "No records found");
        }
        else
        {
            // For page 3 of 25 records at 10 per page, first is 21 and last is min(30, 25) = 25.
            var first = (CurrentPage - 1) * PageSize + 1;
            var last = Math.Min(CurrentPage * PageSize, TotalCount);
            builder.AddContent(7, "Showing ");
            builder.AddContent(8, first);
            builder.AddMarkupContent(9, " – ");
            builder.AddContent(10, last);
            builder.AddContent(11, " of ");
            builder.AddContent(12, TotalCount);
            builder.AddContent(13, " records");
        }
        builder.CloseElement();

        builder.OpenElement(15, "select");
        builder.AddAttribute(16, "class", "form-control form-control-sm form-control-solid w-auto");
        builder.AddAttribute(17, "value", PageSize);
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandlePageSizeChange));
        foreach (var option in PageSizeOptions)
        {
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", option);
            builder.AddContent(21, option);
            builder.AddContent(22, " per page");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "d-flex flex-wrap mb-3");

        // Buttons are disabled only through a CSS class, so a click still reaches GoToPage, which
        // ignores any target outside 1..TotalPages.
        var atStart = CurrentPage <= 1;
        var atEnd = CurrentPage >= TotalPages;

        // Each nav button uses six sequence numbers (seq to seq+5). The starts 26, 33, 45 and 52
        // are spaced so these ranges stay clear of the page links at 39–44.
        RenderNavButton(builder, 26, NavButtonClass + "mr-2 ", atStart, () => 1, "First", "ki-bold-double-arrow-back");
        RenderNavButton(builder, 33, NavButtonClass + "mr-2 ", atStart, () => CurrentPage - 1, "Previous", "ki-bold-arrow-back");

        foreach (var page in GetPageNumbers())
        {
            // -1 is the ellipsis marker from GetPageNumbers and renders as a non-clickable span.
            if (page == -1)
            {
                builder.AddMarkupContent(39, "<span class=\"btn btn-icon btn-sm btn-light mr-2 disabled\">…</span>");
                continue;
            }

            builder.OpenElement(40, "a");
            builder.AddAttribute(41, "class", "btn btn-icon btn-sm mr-2 " + (page == CurrentPage ? "btn-primary" : "btn-light btn-hover-primary"));
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(page)));
            builder.AddEventPreventDefaultAttribute(43, "onclick", true);
            builder.AddContent(44, page);
            builder.CloseElement();
        }

        RenderNavButton(builder, 45, NavButtonClass + "mr-2 ", atEnd, () => CurrentPage + 1, "Next", "ki-bold-arrow-next");
        RenderNavButton(builder, 52, NavButtonClass, atEnd, () => TotalPages, "Last", "ki-bold-double-arrow-next");

        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderNavButton(RenderTreeBuilder builder, int seq, string cssClass, bool disabled, Func<int> targetPage, string title, string icon)
    {
        builder.OpenElement(seq, "a");
        builder.AddAttribute(seq + 1, "class", cssClass + (disabled ? "disabled" : ""));
        builder.AddAttribute(seq + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(targetPage())));
        builder.AddEventPreventDefaultAttribute(seq + 3, "onclick", true);
        builder.AddAttribute(seq + 4, "title", title);
        builder.AddMarkupContent(seq + 5, $"<i class=\"ki {icon} icon-xs\"></i>");
        builder.CloseElement();
    }

    private async Task GoToPage(int page)
    {
        // Also skips the callback when the page is unchanged, so clicking the active page, or
        // First at page 1, raises nothing.
        if (page < 1 || page > TotalPages || page == CurrentPage) return;
        await OnPageChanged.InvokeAsync(page);
    }

    private async Task HandlePageSizeChange(ChangeEventArgs e)
    {
        // A value that does not parse as an integer is ignored, and no callback is raised.
        if (int.TryParse(e.Value?.ToString(), out int size))
            await OnPageSizeChanged.InvokeAsync(size);
    }

    /// <summary>
    /// With 7 or fewer pages every number is listed. Otherwise the first and last pages are kept,
    /// plus up to two neighbours on each side of the current page, with -1 marking skipped runs.
    /// For 10 pages, page 1 gives 1 2 3 … 10, page 5 gives 1 … 3 4 5 6 7 … 10, and page 8 gives 1 …
    /// 6 7 8 9 10.
    /// </summary>
    private IEnumerable<int> GetPageNumbers()
    {
        var pages = new List<int>();
        if (TotalPages <= 7)
        {
            for (int i = 1; i <= TotalPages; i++) pages.Add(i);
            return pages;
        }

        pages.Add(1);
        if (CurrentPage > 4) pages.Add(-1);
        for (int i = Math.Max(2, CurrentPage - 2); i <= Math.Min(TotalPages - 1, CurrentPage + 2); i++)
            pages.Add(i);
        // For 10 pages, this holds only below page 7; at page 7 the window 5–9 runs straight into
        // page 10.
        if (CurrentPage < TotalPages - 2 - 1) pages.Add(-1);
        pages.Add(TotalPages);
        return pages;
    }
}
