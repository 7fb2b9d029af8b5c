/*
 * Registers ReportExecutionService with a scoped lifetime, so each scope gets its own instance.
 */
using ExchangeReportPlus.Shared.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Modules.ReportsExecution;

public sealed class ReportsExecutionModule : IModule
{
    public void Register(IServiceCollection services, IConfiguration? configuration)
        => services.AddScoped<ReportExecutionService>();
}
