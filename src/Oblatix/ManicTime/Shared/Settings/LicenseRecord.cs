/*
 * A licence record is either a trial carrying the default trial seat count, or a named key with no
 * seats or expiry yet. Both factories stamp Created with the current UTC time.
 */
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Settings;

public enum LicenseKeyType
{
    Trial,
    Key
}

public record LicenseKey(LicenseKeyType Type, string? Name, string? Value);

/// <summary>Seats and free-upgrade expiry; for a key, filled only once the licence server confirmed it.</summary>
public record LicenseManual(int? MaximumNumberOfUsers, DateOnly? ExpirationDate);

public record LicenseRecord(LicenseKey Key, LicenseManual Manual, DateTime Created)
{
    public static LicenseRecord TrialLicense =>
        new(new LicenseKey(LicenseKeyType.Trial, null, null), new LicenseManual(ManicTimeLicenseDefaults.Instance.TrialUsers, null), DateTime.UtcNow);

    public static LicenseRecord FromKeyString(string licenseName, string licenseKey) =>
        new(new LicenseKey(LicenseKeyType.Key, licenseName, licenseKey), new LicenseManual(null, null), DateTime.UtcNow);
}
