namespace ExchangeReportPlus.Shared.Licensing;

public enum LicenseKeyUiMode
{
    EnterNewKey,
    /// <summary>A stored key that is not activated: Activate re-sends it.</summary>
    KeyAlreadyEntered,
    UpgradeExistingKey,
}

public static class LicenseKeyUiModeResolver
{
    /// <summary>No key, a demo or an expired key: enter a new key; a valid key: upgrade or release it.</summary>
    public static LicenseKeyUiMode Resolve(LicenseDetailDto detail) =>
        !detail.IsLicenseKey || detail.IsExpired ? LicenseKeyUiMode.EnterNewKey
        : detail.IsValid ? LicenseKeyUiMode.UpgradeExistingKey
        : LicenseKeyUiMode.KeyAlreadyEntered;
}
