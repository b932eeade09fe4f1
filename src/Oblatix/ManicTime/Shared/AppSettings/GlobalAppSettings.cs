using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.AppSettings;

public record SettingsScope(string Type, string Id)
{
    public static SettingsScope Global { get; } = new("Global", "");

    internal string Collection => $"Settings:{Type}:{Id}";
}

public enum DeleteOptions
{
    /// <summary>Only the key itself.</summary>
    Exact,
    /// <summary>The key and every key below it.</summary>
    AnyRoot
}

/// <summary>
/// The global settings store, kept in the Documents table (one collection per scope, one row per
/// key); values read from the configuration where the store holds none.
/// </summary>
public class GlobalAppSettings(IConfiguration configuration)
{
    public GlobalAppSettingsSnapshot GetSnapshot() => new(Load([SettingsScope.Global]), configuration);

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([SettingsScope.Global], null, cancellationToken);

    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(IEnumerable<SettingsScope>? scopes = null, string? changedBy = null, CancellationToken cancellationToken = default)
    {
        var scope = scopes?.LastOrDefault() ?? SettingsScope.Global;
        return Task.FromResult(new GlobalAppSettingsUpdater(scope, Load([scope])));
    }

    private static Dictionary<string, JToken> Load(SettingsScope[] scopes)
    {
        using var db = new DbConnections();
        var values = new Dictionary<string, JToken>();
        foreach (var scope in scopes)
            foreach (var setting in db.GetAllAsync<KeyValuePair<string, JToken>>(scope.Collection).Result)
                values[setting.Key] = setting.Value;
        return values;
    }
}

public class GlobalAppSettingsSnapshot(Dictionary<string, JToken> values, IConfiguration configuration)
{
    public T? Get<T>(string key) => values.TryGetValue(key, out var value) ? value.ToObject<T>() : configuration.GetValue<T>(key);
}

public sealed class GlobalAppSettingsUpdater(SettingsScope scope, Dictionary<string, JToken> values) : IDisposable
{
    private readonly Dictionary<string, JToken> _original = new(values);

    public T? Get<T>(string key) => values.TryGetValue(key, out var value) ? value.ToObject<T>() : default;

    public void Set<T>(string key, T value) => values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);

    public IEnumerable<string> GetAllRootKeys() => values.Keys.Select(k => k.Split('.')[0]).Distinct().ToArray();

    public void Delete(string key, DeleteOptions options)
    {
        foreach (var existing in values.Keys.ToArray())
            if (existing == key || (options == DeleteOptions.AnyRoot && existing.StartsWith(key + ".")))
                values.Remove(existing);
    }

    /// <summary>Changes take effect only here.</summary>
    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        using var db = new DbConnections();
        foreach (var key in _original.Keys.Except(values.Keys))
            await db.DeleteAsync(scope.Collection, key, cancellationToken).ConfigureAwait(false);
        foreach (var (key, value) in values)
            await db.SaveAsync(scope.Collection, key, new KeyValuePair<string, JToken>(key, value), cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
    }
}

public static partial class GlobalAppSettingsExtensions
{
    /// <summary>The store's value, else the AuthenticationType setting (default ManicTime).</summary>
    public static string AuthenticationType(this GlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("AuthenticationType") ?? "ManicTime";
}
