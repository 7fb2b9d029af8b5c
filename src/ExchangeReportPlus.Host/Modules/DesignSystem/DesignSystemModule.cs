/*
 * Registers the UI helper services as scoped, so each user circuit gets its own toast list, tab
 * title and theme instance.
 */
using ExchangeReportPlus.Modules.DesignSystem.Components;
using ExchangeReportPlus.Shared;
using ExchangeReportPlus.Shared.Abstractions;

namespace ExchangeReportPlus.Modules.DesignSystem;

public sealed class DesignSystemModule : IModule
{
    public void Register(IServiceCollection services, IConfiguration? configuration)
    {
        services.AddScoped<ToastService>();
        services.AddScoped<TabTitleService>();
        services.AddScoped<ThemeService>();
        services.AddScoped<CalsalorProductBranding>();
    }
}
