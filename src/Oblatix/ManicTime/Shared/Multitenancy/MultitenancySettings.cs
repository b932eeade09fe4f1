/*
 * Reads the multitenancy flag from a new global settings snapshot on every access. Temporary admin
 * access is granted through an async-local flag that a disposable scope sets and later restores.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }

    IAsyncDisposable EnterTemporaryAdminAccessScope();
}

/// <summary>Multitenancy is on when the settings store says so; admin access lasts for a scope.</summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    /// <summary>
    /// AsyncLocal keeps the flag per async flow. Restoring the previous value on dispose lets
    /// nested scopes unwind in order.
    /// </summary>
    private static readonly AsyncLocal<bool> _temporaryAdminAccess = new();

    public static bool HasTemporaryAdminAccess => _temporaryAdminAccess.Value;

    public bool Enabled => globalAppSettings.GetSnapshot().Get<bool>("multitenancy.enabled");

    public IAsyncDisposable EnterTemporaryAdminAccessScope()
    {
        var previous = _temporaryAdminAccess.Value;
        _temporaryAdminAccess.Value = true;
        return new AsyncScope(() => _temporaryAdminAccess.Value = previous);
    }
}
