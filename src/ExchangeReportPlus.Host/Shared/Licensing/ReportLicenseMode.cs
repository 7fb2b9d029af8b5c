namespace ExchangeReportPlus.Shared.Licensing;

public enum ReportLicenseMode
{
    Free,
    Demo,
    DemoFreeTierActive,
    DemoFreeTierExhausted,
    Licensed,
    LicenseExpired,
    LicenseNotActivated,
    /// <summary>
    /// Covers a blocked licence as well as an unreadable one. ToBlockedState treats this mode as
    /// not the user's error.
    /// </summary>
    LicenseLoadUnavailable,
}
