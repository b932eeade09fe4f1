/*
 * Reads and writes the list of custom work times as one value through GlobalAppSettingsUpdater.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>The custom work times kept in the settings store under one key.</summary>
public static class CustomWorkTimeSettings
{
    public const string Key = "workTime.customWorkTime";

    public record CustomWorkTime(string Name, int[] UserIds)
    {
        /// <summary>
        /// For example, UserIds [3, 5] makes UserAssigned(5) true.
        /// </summary>
        public bool UserAssigned(int userId) => UserIds.Contains(userId);
    }

    /// <summary>
    /// A missing value gives an empty list.
    /// </summary>
    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTime>>(Key) ?? [];

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes) =>
        updater.Set(Key, customWorkTimes);
}
