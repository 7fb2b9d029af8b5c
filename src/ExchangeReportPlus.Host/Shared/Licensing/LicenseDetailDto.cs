namespace ExchangeReportPlus.Shared.Licensing;

/// <summary>
/// The licence as read from the licence service. LicenseStatus and ActivationStatus hold the codes
/// of <see cref="LicenseDisplayResolver"/>; ActivationMode is the licence type (empty for a demo).
/// </summary>
public sealed record LicenseDetailDto(
    bool IsValid,
    bool IsDemo,
    bool IsExpired,
    short DaysRemaining,
    bool IsLicenseKey,
    string? LicenseKeyDisplay,
    string? LicenseNotes,
    DateOnly? DisplayExpiryDate,
    string? ExpiryFieldLabel,
    int AdditionalLicenseCount,
    bool HasAdditionalLicenses,
    string ActivationMode,
    string LicenseStatus,
    string ActivationStatus,
    string? ErrorReason = null,
    bool IsBlocked = false,
    bool IsLocallyActivated = false)
{
    public bool IsDemoLicense => IsDemo;
    public bool IsDemoExpired => IsDemo && IsExpired;
    public short DemoDaysRemaining => DaysRemaining;
    public string? MaskedLicenseKey => LicenseKeyDisplay;
    public string? LicenseStatusDisplay => LicenseDisplayResolver.ToLicenseStatusDisplay(LicenseStatus);
    public string? ActivationStatusDisplay => LicenseDisplayResolver.ToActivationStatusDisplay(ActivationStatus);
    public string? LicenseType => ActivationMode;
    public DateOnly? ExpiryDate => DisplayExpiryDate;

    public string? LicenseTypeDisplay => ActivationMode switch
    {
        "" => null,
        "MonthlySubscription" => "Monthly subscription",
        "AnnualSubscription" => "Annual subscription",
        _ => ActivationMode,
    };
}
