using System.Collections.Concurrent;

/// <summary>The licence server's answer for a name and key.</summary>
public record LicenseInformation(bool IsExpired, DateOnly? FreeUpgradeExpirationDate, int? MaximumNumberOfUsers);

public interface ICacheStore
{
    LicenseInformation? GetLicenseInformation(string? licenseName, string? licenseKey);
}

/// <summary>
/// Caches the licence server's answers; a missing name or key is refused without asking.
/// </summary>
public class DefaultCacheStore : ICacheStore
{
    private readonly ConcurrentDictionary<(string, string), LicenseInformation?> _answers = new();

    public LicenseInformation? GetLicenseInformation(string? licenseName, string? licenseKey)
    {
        if (string.IsNullOrEmpty(licenseName) || string.IsNullOrEmpty(licenseKey))
            return null;

        return _answers.GetOrAdd((licenseName, licenseKey), key => LicenseServer.GetLicenseInformation(key.Item1, key.Item2));
    }
}
