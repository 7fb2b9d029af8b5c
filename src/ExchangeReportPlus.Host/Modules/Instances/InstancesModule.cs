using ExchangeReportPlus.Infrastructure.Connectivity;
using ExchangeReportPlus.Infrastructure.PowerShell;
using ExchangeReportPlus.Shared.Abstractions;

namespace ExchangeReportPlus.Modules.Instances;

public sealed class InstancesModule : IModule
{
    public void Register(IServiceCollection services, IConfiguration? configuration)
    {
        // The session factory also points the certificate folders at Storage:DataPath when it is built at start.
        services.AddSingleton<ExchangeSessionFactory>();
        services.AddSingleton<IInstanceConnectionManager, InstanceConnectionManager>();
        services.AddScoped<InstancesService>();
    }
}
