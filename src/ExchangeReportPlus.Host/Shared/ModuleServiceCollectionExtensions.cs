using ExchangeReportPlus.Shared.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Shared;

public static class ModuleServiceCollectionExtensions
{
    public static IServiceCollection AddModule<TModule>(this IServiceCollection services, IConfiguration? configuration = null)
        where TModule : IModule, new()
    {
        // Each call makes a new module instance, so adding one module twice runs its Register
        // twice.
        new TModule().Register(services, configuration);
        return services;
    }
}
