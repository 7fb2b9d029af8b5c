using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ExchangeReportPlus.Shared.Abstractions;

/// <summary>
/// One area of the app; registers the services of that area that Program.cs does not.
/// </summary>
public interface IModule
{
    void Register(IServiceCollection services, IConfiguration? configuration);
}
