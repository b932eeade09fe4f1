/*
 * Stores the licence as one document, with collection and id both "License", and turns it into the
 * system licence. For key licences, Read adds seat and upgrade limits from the cached licence
 * server answer. GetSystemLicense then refuses a licence that has no seat count or whose trial has
 * lapsed.
 */
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.Settings;

namespace Oblatix.ManicTime.Server;

public class ManicTimeLicenseDefaults
{
    public static ManicTimeLicenseDefaults Instance { get; } = new();

    public int TrialDays => 30;

    public int TrialUsers => 10;
}

public class LicenseWriter(DbConnections connections)
{
    public Task WriteLicenseAsync(LicenseRecord license, CancellationToken cancellationToken) =>
        connections.SaveAsync("License", "License", license, cancellationToken);
}

/// <summary>
/// Reads the stored licence. A trial grants its seats for the trial days; a key grants seats only
/// once the licence server confirmed it.
/// </summary>
public class LicenseReader(DbConnections connections, ICacheStore cacheStore)
{
    public LicenseRecord? Read()
    {
        var license = connections.GetAsync<LicenseRecord>("License", "License").Result;
        // A missing licence, a trial or any other non-key type is returned as stored.
        if (license?.Key.Type != LicenseKeyType.Key)
            return license;

        var information = cacheStore.GetLicenseInformation(license.Key.Name, license.Key.Value);
        // An expired key, or one the server didn't confirm, keeps its stored Manual values.
        return information is { IsExpired: false }
            ? license with { Manual = new LicenseManual(information.MaximumNumberOfUsers, information.FreeUpgradeExpirationDate) }
            : license;
    }

    /// <summary>
    /// Returns false, with license null, when nothing is stored.
    /// </summary>
    public bool TryGetLicense(out LicenseRecord license)
    {
        license = Read()!;
        return license != null;
    }

    /// <summary>A confirmed key never makes users' free version expire.</summary>
    public bool CanBeCommunity(LicenseRecord license) =>
        license.Key.Type == LicenseKeyType.Key && license.Manual.MaximumNumberOfUsers != null;

    /// <summary>
    /// A trial created at time T expires at T plus 30 days; other types give null.
    /// </summary>
    public DateTime? GetTrialExpiration(LicenseRecord license) =>
        license.Key.Type == LicenseKeyType.Trial ? license.Created.AddDays(ManicTimeLicenseDefaults.Instance.TrialDays) : null;

    internal ManicTimeLicense? GetSystemLicense()
    {
        var license = Read();
        // A null expiration compares false, so only a trial past its 30 days is refused; a licence
        // without a seat count is refused as well.
        if (license?.Manual.MaximumNumberOfUsers is not { } seats || GetTrialExpiration(license) < DateTime.UtcNow)
            return null;

        // A missing key value or name becomes "trial".
        return new ManicTimeLicense(license.Key.Value ?? "trial", seats, license.Key.Name ?? "trial");
    }
}
