namespace ExchangeReportPlus.Shared.Licensing;

/// <summary>A licence refusal; Message is shown to the user.</summary>
public sealed class ReportLicenseException(string message) : Exception(message);
