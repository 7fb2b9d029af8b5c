/*
 * Lists application error log entries page by page, filtered by a search text, and shows one
 * entry's detail in a modal. Each filter, preset, paging or page-size change sets the current page
 * and then calls LoadAsync, which queries the error log service and replaces the rows and total
 * count. Clearing is a two-step flow: OpenClearConfirm shows the dialog, and ConfirmClearAsync
 * deletes every entry and reloads, with isClearing guarding against overlapping runs.
 */
using ExchangeReportPlus.Host.Components.Layout;
using ExchangeReportPlus.Host.Services;
using ExchangeReportPlus.Infrastructure.Diagnostics;
using Microsoft.AspNetCore.Components;

namespace ExchangeReportPlus.Host.Components.Pages;

public partial class ApplicationErrors
{
    [CascadingParameter] private MainLayout? layout { get; set; }
    [Inject] private IUserPreferencesService UserPrefs { get; set; } = null!;
    [Inject] private ApplicationErrorLogService ErrorLogSvc { get; set; } = null!;

    private List<ApplicationErrorLogListItemDto> rows = [];
    private int totalCount;
    private string filterSearch = string.Empty;
    private int currentPage = 1;
    private int pageSize = 10;

    private ApplicationErrorLogDetailDto? selectedDetail;
    private bool showDetailModal;
    private bool showClearConfirm;
    private bool isClearing;

    protected override async Task OnInitializedAsync()
    {
        layout?.SetPageTitle("Application Errors",
            new List<BreadcrumbItem>
            {
                new("Logs", "#"),
                new("Application Errors", "/errors", true),
            });

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A blank or whitespace-only search is sent as null; anything else is trimmed, so "
        // timeout " becomes "timeout".
        var search = string.IsNullOrWhiteSpace(filterSearch) ? null : filterSearch.Trim();
        var (items, total) = await ErrorLogSvc.QueryPagedAsync(search, currentPage, pageSize);
        rows = items.ToList();
        totalCount = total;
    }

    private async Task ApplyFiltersAsync()
    {
        // Going back to page 1 keeps the page index valid, since the new filter may return fewer
        // pages.
        currentPage = 1;
        await LoadAsync();
    }

    private async Task ResetFiltersAsync()
    {
        filterSearch = string.Empty;
        currentPage = 1;
        await LoadAsync();
    }

    /// <summary>
    /// The key here must match the one ApplyPreset reads back.
    /// </summary>
    private Dictionary<string, string> GetFilterValues() => new()
    {
        ["search"] = filterSearch
    };

    private void ApplyPreset(Dictionary<string, string> v)
    {
        // A preset without the key clears the search instead of keeping the old text.
        filterSearch = v.GetValueOrDefault("search", string.Empty);
        // The preset callback is synchronous, so the reload is marshalled onto the renderer's
        // context and not awaited; it re-renders when the rows arrive, and a load error reaches
        // the renderer as an event handler's would.
        _ = InvokeAsync(async () =>
        {
            currentPage = 1;
            try
            {
                await LoadAsync();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await DispatchExceptionAsync(ex);
            }
        });
    }

    private async Task OnPageChangedAsync(int p)
    {
        currentPage = p;
        await LoadAsync();
    }

    private async Task OnPageSizeChangedAsync(int s)
    {
        pageSize = s;
        // The old page index may be past the last page at the new size, so paging restarts at 1.
        currentPage = 1;
        await LoadAsync();
    }

    private async Task OpenDetailAsync(Guid id)
    {
        selectedDetail = await ErrorLogSvc.GetByIdAsync(id);
        // The modal opens only when the id still resolves; a null result leaves it closed.
        showDetailModal = selectedDetail is not null;
    }

    private void OpenClearConfirm()
    {
        // The dialog is not shown when there is nothing to clear or a clear is already running.
        if (totalCount == 0 || isClearing)
            return;
        showClearConfirm = true;
    }

    private async Task ConfirmClearAsync()
    {
        if (isClearing)
            return;
        isClearing = true;
        try
        {
            await ErrorLogSvc.ClearAllAsync();
            // These resets run only after ClearAllAsync succeeds; if it throws, the dialog stays
            // open and the finally block still releases the flag.
            showClearConfirm = false;
            showDetailModal = false;
            selectedDetail = null;
            currentPage = 1;
            await LoadAsync();
        }
        finally
        {
            isClearing = false;
        }
    }

    /// <summary>
    /// A 200-character message with max 160 gives its first 160 characters plus an ellipsis; null
    /// or empty gives an empty string.
    /// </summary>
    private static string Preview(string? message, int max = 160)
    {
        if (string.IsNullOrEmpty(message))
            return string.Empty;
        return message.Length <= max ? message : message[..max] + "…";
    }
}
