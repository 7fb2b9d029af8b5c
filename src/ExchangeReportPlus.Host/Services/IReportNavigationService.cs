/*
 * Asynchronous contract for loading navigation state, toggling and checking a report's favourite
 * status by Guid, recording a visit, and reading or writing a string search scope. Every method
 * takes an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using System;

namespace ExchangeReportPlus.Host.Services;

public interface IReportNavigationService
{
    Task<ReportNavigationState> LoadAsync(CancellationToken ct = default);
    Task<bool> ToggleFavoriteAsync(Guid reportId, CancellationToken ct = default);
    Task<bool> IsFavoriteAsync(Guid reportId, CancellationToken ct = default);
    Task RecordVisitAsync(Guid reportId, CancellationToken ct = default);
    Task<string> GetSearchScopeAsync(CancellationToken ct = default);
    Task SetSearchScopeAsync(string scope, CancellationToken ct = default);
}
