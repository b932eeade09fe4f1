/*
 * Starts the real Program in-process for each test, on a new temporary data directory, and applies
 * any setting overrides the test passes in. Client adds a Basic header made of the user name and
 * an empty password. Tests run one at a time because Program keeps its state in statics.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oblatix.ManicTime.Server.Tests;

/// <summary>The real program on its own temporary DataDir; settings may be overridden.</summary>
public class ServerFactory(params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    /// <summary>
    /// A test that wants to reuse a folder, for example to simulate a restart, can set this at
    /// construction.
    /// </summary>
    public string DataDir { get; init; } = Directory.CreateTempSubdirectory("mt-server-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataDir", DataDir);
        foreach (var (key, value) in settings)
            builder.UseSetting(key, value);
    }

    /// <summary>
    /// The default "admin" signs in as an administrator, and any other name is an ordinary user.
    /// With null the request carries no Authorization header.
    /// </summary>
    public HttpClient Client(string? user = "admin")
    {
        var client = CreateClient();
        if (user != null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":")));
        return client;
    }
}
