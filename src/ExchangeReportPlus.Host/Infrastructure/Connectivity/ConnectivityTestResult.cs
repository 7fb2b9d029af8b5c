namespace ExchangeReportPlus.Infrastructure.Connectivity;

/// <summary>Outcome of a connection test; an On-Prem test without a domain controller returns the one it found.</summary>
public sealed record ConnectivityTestResult(bool Success, string Message, string? DiscoveredDomainController = null);
