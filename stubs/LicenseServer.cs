// Stand-in for the vendor's licence server, which can't be had here: it refuses every key.
// No key is valid anywhere and none is made.
internal static class LicenseServer
{
    public static LicenseInformation? GetLicenseInformation(string licenseName, string licenseKey) => null;
}
