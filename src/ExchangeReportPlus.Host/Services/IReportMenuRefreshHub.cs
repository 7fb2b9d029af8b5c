/*
 * Pairs each of two nullable Action events with a parameterless Notify method of matching name.
 */
using System;

namespace ExchangeReportPlus.Host.Services;

public interface IReportMenuRefreshHub
{
    event Action? ReportsChanged;
    event Action? LicenseChanged;
    void NotifyReportsChanged();
    void NotifyLicenseChanged();
}
