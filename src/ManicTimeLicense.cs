/// <summary>
/// Wraps a license key, a user quantity and a license name as a System.ComponentModel.License, and
/// also exposes the quantity as LicenseRestrictions whose MaxUserCount equals it.
/// </summary>
internal class ManicTimeLicense : System.ComponentModel.License
{
    private string _licenseKey;
    private int _quantity;
    private string _licenseName;

    public ManicTimeLicense(string licenseKey, int quantity, string licenseName)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _licenseName = licenseName;
    }

    public override string LicenseKey => _licenseKey;

    public string LicenseName => _licenseName;

    public int Quantity => _quantity;

    /// <summary>
    /// A new record is built on each read; records compare by value, so two reads are still equal.
    /// </summary>
    public LicenseRestrictions Restrictions => new(_quantity);

    /// <summary>
    /// Nothing to release, since the class holds only two strings and an int.
    /// </summary>
    public override void Dispose()
    {
    }
}

internal record LicenseRestrictions(int MaxUserCount);
