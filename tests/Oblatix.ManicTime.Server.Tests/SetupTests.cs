/*
 * Covers the setup endpoints that produce tracker configuration files. The newer endpoint returns
 * JSON and the obsolete one returns XML. The tests seed accounts through UserService or domain
 * users through a temporary directory file, post form data, and inspect both the downloaded file
 * and what a later GET returns. They also check how checkUser rates accounts and domain
 * credentials, and that only administrators may use setup.
 */
using System.Net;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Server.Tests;

public class SetupTests
{
    /// <summary>
    /// Builds a form body from the field pairs. The same key may repeat, as
    /// trackingScheduleWeekdays does.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    /// <summary>An account from the user service, locked or unlocked; gives its stored token.</summary>
    private static async Task<string?> SaveAccountAsync(ServerFactory factory, string username, bool unlocked)
    {
        // UserService is registered per lifetime scope, so a scope is created for it.
        using var scope = factory.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserService>();
        // The account is first created locked with only a lock secret; unlocking with the same
        // lock secret then stores a password and the token "tok".
        await users.CreateUserAsync(users.CreateUserSource(username, lockSecret: "lock"), default);
        return unlocked ? (await users.UnlockUserAsync(users.CreateUserSource(username, password: "pw", token: "tok", cookieSecret: "c", lockSecret: "lock"), default)).Token : null;
    }

    /// <summary>The Windows domain's stand-in reads CORP\ann with the password "pw" from this file.</summary>
    private static (string, string) DirectoryFile()
    {
        var file = Path.GetTempFileName();
        // The directory holds one entry, CORP\ann, with security id S-1 and password "pw". The
        // tuple that comes back is passed straight to ServerFactory as a setting override.
        File.WriteAllText(file, """[{ "Domain": "CORP", "Username": "ann", "SecurityId": "S-1", "Password": "pw" }]""");
        return ("DirectoryFile", file);
    }

    private static async Task<string> PostAsync(HttpClient client, string url, FormUrlEncodedContent form, string fileName)
    {
        var response = await client.PostAsync(url, form);
        response.EnsureSuccessStatusCode();
        // The server must answer with a download whose content type matches the file's extension,
        // for example json for ManicTimeTrackerSettings.json.
        Assert.Equal($"attachment; filename={fileName}", response.Content.Headers.ContentDisposition?.ToString());
        Assert.EndsWith(fileName.Split(".")[^1], response.Content.Headers.ContentType?.MediaType);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Setup_post_returns_the_tracker_file_and_get_returns_it_without_passwords()
    {
        using var factory = new ServerFactory();
        var token = await SaveAccountAsync(factory, "ann@example.com", true);
        var client = factory.Client();
        // The server URL is padded with spaces and the user name uses a different case from the
        // stored account. This checks that the URL is trimmed and that the account lookup ignores
        // case.
        var text = await PostAsync(client, "/ui-api/setup", Form(("dataFolderOption", "custom"), ("dataFolder", "D:\\Tracker"),
            ("serverUrl", " http://server:8080 "), ("clientUsername", "Ann@example.com")), "ManicTimeTrackerSettings.json");
        // The two-space indent shows that the file is written indented.
        Assert.Contains("\n  \"paths\": {", text);
        var file = JObject.Parse(text);
        // The URL comes back trimmed and the user name as typed. The access token is the token of
        // the account matched without regard to case, and _override is "forbid".
        Assert.Equal(("D:\\Tracker", "http://server:8080", "Ann@example.com", token, "forbid"),
            ((string?)file["paths"]!["dataDir"], (string?)file["server"]!["url"], (string?)file["server"]!["username"], (string?)file["server"]!["accessToken"], (string?)file["_override"]));
        // The stored settings still include the access token.
        Assert.Equal(token, (string?)JObject.Parse(await client.GetStringAsync("/ui-api/setup"))["server"]!["accessToken"]);

        using var windows = new ServerFactory(("AuthenticationType", "Windows"), DirectoryFile());
        client = windows.Client();
        // In Windows mode, the domain password is sent with updateClientPassword set to true.
        var form = new[] { ("serverUrl", "http://server"), ("clientUsername", "CORP\\ann"), ("clientPassword", "pw"), ("updateClientPassword", "true") };
        Assert.Equal("pw", (string?)JObject.Parse(await PostAsync(client, "/ui-api/setup", Form(form), "ManicTimeTrackerSettings.json"))["server"]!["password"]);
        var stored = JObject.Parse(await client.GetStringAsync("/ui-api/setup"));
        Assert.Equal("CORP\\ann", (string?)stored["server"]!["username"]);
        // The downloaded file contains the password, but the settings stored on the server do not.
        Assert.Null(stored["server"]!["password"]?.Value<string>());
        // The form keeps serverUrl and clientUsername and sends an empty password with
        // updateClientPassword false. The next file still holds "pw", which shows that the server
        // reuses the password it stored earlier.
        form = [.. form[..2], ("clientPassword", ""), ("updateClientPassword", "false")];
        Assert.Equal("pw", (string?)JObject.Parse(await PostAsync(client, "/ui-api/setup", Form(form), "ManicTimeTrackerSettings.json"))["server"]!["password"]);
        // checkUser answers with the number of a ClientValidStatus. A wrong password gives
        // Invalid, while updateClientPassword=false succeeds without any password. The query is
        // prefixed to both sides so that a failure shows which case broke.
        foreach (var (query, status) in new[] { ("clientPassword=pw&updateClientPassword=true", ClientValidStatus.Success),
            ("clientPassword=wrong&updateClientPassword=true", ClientValidStatus.Invalid), ("updateClientPassword=false", ClientValidStatus.Success) })
            Assert.Equal(query + ((int)status), query + await client.GetStringAsync($"/ui-api/setup/checkUser?clientUsername=CORP%5Cann&{query}"));
    }

    [Fact]
    public async Task Setup_check_user_with_accounts()
    {
        using var factory = new ServerFactory();
        await SaveAccountAsync(factory, "ann@example.com", true);
        await SaveAccountAsync(factory, "bob@example.com", false);
        var client = factory.Client();
        async Task<ClientValidStatus> CheckAsync(string name) =>
            (ClientValidStatus)int.Parse(await client.GetStringAsync($"/ui-api/setup/checkUser?clientUsername={name}&updateClientPassword=false"));
        Assert.Equal(ClientValidStatus.Success, await CheckAsync("Ann@example.com"));
        // The account that was never unlocked gives LocallyCreated; an unknown or empty name gives
        // Invalid.
        Assert.Equal(ClientValidStatus.LocallyCreated, await CheckAsync("bob@example.com"));
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync("carl@example.com"));
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync(""));
    }

    [Fact]
    public async Task Setup_obsolete_post_returns_the_xml_and_get_returns_the_old_settings()
    {
        // Only the directory file is set here, so CORP\ann with "pw" can be checked below.
        using var factory = new ServerFactory(DirectoryFile());
        var client = factory.Client();
        (string, string)[] form =
        [
            ("licenseType", "trial"), ("serverUrl", "http://server"), ("publishTagTimeline", "true"), ("publishApplicationsTimeline", "true"),
            ("publishInterval", "15"), ("loadTagsFromServerOption", "manual"), ("checkForNewVersion", "true"), ("awayWhenInactiveFor", "5"),
            ("trackingScheduleEnabled", "true"), ("trackingScheduleWeekdays", "1"), ("trackingScheduleWeekdays", "5"),
            ("trackingScheduleFrom", "8:00"), ("trackingScheduleTo", "17:30"), ("applicationTracking", "only"), ("applicationsList", "word.exe\r\n excel.exe \n"),
            ("webSiteTracking", "all"), ("password", "dbpw"), ("updatePassword", "true"),
            ("logOnAs", "custom"), ("clientUsername", "CORP\\ann"), ("clientPassword", "pw"), ("updateClientPassword", "true")
        ];
        var xml = XElement.Parse(await PostAsync(client, "/ui-api/setup-obsolete", Form(form), "ManicTimeSettings.xml"));
        // The "true" in this check comes from checkForNewVersion, and "5" comes from
        // awayWhenInactiveFor.
        Assert.Equal(("trial", "true", "5", "dbpw"), (xml.Element("License")?.Value, xml.Element("Upgrade")?.Element("Check")?.Value, xml.Element("AwayWhenInactiveFor")?.Value, xml.Element("DatabasePassword")?.Value));
        var server = xml.Element("Server")!;
        // The publish interval becomes SyncInterval, and "manual" is written as "Manual".
        Assert.Equal(("http://server", "15", "Manual", "CORP\\ann", "pw"), (server.Element("Url")?.Value, server.Element("SyncInterval")?.Value, server.Element("ApproveTagsType")?.Value, server.Element("Username")?.Value, server.Element("Password")?.Value));
        // Publishing both timelines yields two entries: tags with Home "server", and applications
        // with an empty Home.
        Assert.Equal(["server:ManicTime/Tags", ":ManicTime/Applications"], server.Descendants("SettingsServerTimelineDto").Select(t => t.Element("Home")?.Value + ":" + t.Element("SchemaName")!.Value));
        // Each chosen weekday gets its own Day, and "8:00" is written as "08:00".
        Assert.Equal(["1 08:00-17:30", "5 08:00-17:30"], xml.Descendants("Day").Select(d => $"{d.Element("DayOfWeek")!.Value} {d.Descendants("From").Single().Value}-{d.Descendants("To").Single().Value}"));
        // The applications list is split on line breaks, each name is trimmed, and the empty
        // trailing line is dropped.
        Assert.Equal(["word.exe", "excel.exe"], xml.Element("TrackingLists")!.Element("ProcessWhitelist")!.Elements().Select(e => e.Value));

        var old = JObject.Parse(await client.GetStringAsync("/ui-api/setup-obsolete"));
        Assert.Equal(("trial", "http://server", 2, "08:00", "word.exe"), ((string?)old["license"], (string?)old["server"]!["url"], old["server"]!["timelines"]!.Count(),
            (string?)old["trackingSchedule"]!["days"]![0]!["enabled"]![0]!["from"], (string?)old["trackingLists"]!["processWhitelist"]![0]));
        // Reading the old settings back gives null for both the database password and the server
        // password.
        Assert.Equal(JTokenType.Null, old["databasePassword"]!.Type);
        Assert.Equal(JTokenType.Null, old["server"]!["password"]!.Type);

        // The last six fields are replaced. The placeholder "****" is sent with updatePassword
        // false and an empty client password with updateClientPassword false.
        form = [.. form[..^6], ("password", "****"), ("updatePassword", "false"), ("logOnAs", "custom"), ("clientUsername", "CORP\\ann"), ("clientPassword", ""), ("updateClientPassword", "false")];
        xml = XElement.Parse(await PostAsync(client, "/ui-api/setup-obsolete", Form(form), "ManicTimeSettings.xml"));
        // The passwords saved by the first POST come back in the new XML.
        Assert.Equal(("dbpw", "pw"), (xml.Element("DatabasePassword")?.Value, xml.Element("Server")!.Element("Password")?.Value));

        // The obsolete checkUser answers "true" or "false". A wrong password, another domain, a
        // name without a domain, and an empty name each give "false".
        foreach (var (query, result) in new[] { ("CORP%5Cann&clientPassword=pw&updateClientPassword=true", "true"), ("CORP%5Cann&updateClientPassword=false", "true"),
            ("CORP%5Cann&clientPassword=wrong&updateClientPassword=true", "false"), ("OTHER%5Cann&clientPassword=pw&updateClientPassword=true", "false"),
            ("ann&clientPassword=pw&updateClientPassword=true", "false"), ("&clientPassword=pw&updateClientPassword=true", "false") })
            Assert.Equal(result, await client.GetStringAsync($"/ui-api/setup-obsolete/checkUser?clientUsername={query}"));
    }

    [Fact]
    public async Task Setup_needs_an_administrator_and_a_modifiable_server()
    {
        using var factory = new ServerFactory();
        var user = factory.Client("someone");
        foreach (var url in new[] { "/ui-api/setup", "/ui-api/setup-obsolete" })
        {
            // A non-administrator gets 403 from GET, from checkUser and from POST on both
            // endpoints.
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync(url)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync(url + "/checkUser?clientUsername=CORP%5Cann&clientPassword=pw&updateClientPassword=true")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync(url, Form(("serverUrl", "http://server")))).StatusCode);
        }

        using var demo = new ServerFactory(("ModifyNotAllowed", "true"));
        var admin = demo.Client();
        // With ModifyNotAllowed set, both POSTs still return their files, but nothing is saved, so
        // each GET afterwards is empty.
        await PostAsync(admin, "/ui-api/setup", Form(("serverUrl", "http://server")), "ManicTimeTrackerSettings.json");
        await PostAsync(admin, "/ui-api/setup-obsolete", Form(("serverUrl", "http://server"), ("licenseType", "trial")), "ManicTimeSettings.xml");
        Assert.Equal("", await admin.GetStringAsync("/ui-api/setup"));
        Assert.Equal("", await admin.GetStringAsync("/ui-api/setup-obsolete"));
    }
}
