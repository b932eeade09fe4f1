/*
 * Drives the license endpoints over HTTP. The tests store a trial and an unconfirmed key, check
 * that made-up keys are refused, and check that writes need an administrator and a server that
 * allows modification.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.Tests;

public class LicenseTests
{
    private static async Task<JObject?> GetAsync(HttpClient client, string url)
    {
        var text = await client.GetStringAsync(url);
        // Some responses have an empty body, for example to a non-administrator or when nothing is
        // stored. These return null instead of failing to parse.
        return text.Length == 0 ? null : JObject.Parse(text);
    }

    [Fact]
    public async Task Trial_is_stored_with_its_seats_and_no_key()
    {
        using var factory = new ServerFactory();
        var client = factory.Client();
        (await client.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();

        var license = await GetAsync(client, "/ui-api/license");
        Assert.Equal("trial", (string?)license!["licenseType"]);
        // For a trial, quantity is filled from ManicTimeLicenseDefaults.Instance.TrialUsers and
        // licenseKey stays null.
        Assert.Equal(ManicTimeLicenseDefaults.Instance.TrialUsers, (int?)license["quantity"]);
        Assert.Equal(JTokenType.Null, license["licenseKey"]!.Type);
    }

    [Fact]
    public async Task Unconfirmed_key_is_stored_without_seats()
    {
        using var factory = new ServerFactory();
        var client = factory.Client();
        (await client.PostAsJsonAsync("/ui-api/license", new { licenseType = "license", licenseName = "N", licenseKey = "K" })).EnsureSuccessStatusCode();

        var license = await GetAsync(client, "/ui-api/license");
        // A key that the license server has not confirmed is still saved as typed, but it has no
        // seat count and no upgrade date.
        Assert.Equal(("license", "N", "K"), ((string?)license!["licenseType"], (string?)license["licenseName"], (string?)license["licenseKey"]));
        Assert.Equal(JTokenType.Null, license["quantity"]!.Type);
        Assert.Equal(JTokenType.Null, license["freeUpgradeExpirationDate"]!.Type);
    }

    [Fact]
    public async Task Check_refuses_made_up_and_empty_keys()
    {
        using var factory = new ServerFactory();
        var client = factory.Client();
        // LicenseServer.GetLicenseInformation returns null for any name and key, so both the
        // made-up key and a key of a single space come back as "Invalid".
        Assert.Equal("Invalid", (string?)(await GetAsync(client, "/ui-api/license/check?licenseName=N&licenseKey=K"))!["errorMessage"]);
        Assert.Equal("Invalid", (string?)(await GetAsync(client, "/ui-api/license/check?licenseName=N&licenseKey=%20"))!["errorMessage"]);
    }

    [Fact]
    public async Task Writes_need_an_administrator_and_a_modifiable_server()
    {
        using var factory = new ServerFactory();
        var user = factory.Client("someone");
        // A non-administrator reads an empty license and a null errorMessage, and a write attempt
        // is answered with 403.
        Assert.Null(await GetAsync(user, "/ui-api/license"));
        Assert.Equal(JTokenType.Null, (await GetAsync(user, "/ui-api/license/check?licenseName=N&licenseKey=K"))!["errorMessage"]!.Type);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).StatusCode);

        var admin = factory.Client();
        (await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "unknown" })).EnsureSuccessStatusCode();
        Assert.Null(await GetAsync(admin, "/ui-api/license"));

        // With ModifyNotAllowed set, the POST still succeeds but stores nothing.
        using var demo = new ServerFactory(("ModifyNotAllowed", "true"));
        (await demo.Client().PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        Assert.Null(await GetAsync(demo.Client(), "/ui-api/license"));
    }
}
