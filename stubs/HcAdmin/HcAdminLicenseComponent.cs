// Stand-in for the HC.Admin licence component, the client of the product's licence server, which
// can't be had here. As the real component does when its licence server can't be reached, it
// refuses every read and change with an HcAdminException; it never grants a licence.
namespace HcAdmin;

/// <summary>A licence as the component reports it; the key comes masked.</summary>
public sealed record HcAdminLicense(
    bool IsDemo, short DaysRemaining, string? MaskedKey, string ActivationMode, DateOnly? ExpiryDate,
    bool IsActivated, bool IsBlocked);

public sealed class HcAdminException(string message) : Exception(message);

public sealed class HcAdminLicenseComponent
{
    public HcAdminLicense Read() => throw Refused("read");

    public void Activate(string licenseKey) => throw Refused("activated");

    public void Upgrade() => throw Refused("upgraded");

    public void Deactivate() => throw Refused("deactivated");

    private static HcAdminException Refused(string action) =>
        new($"The licence server cannot be reached, so the licence could not be {action}.");
}
