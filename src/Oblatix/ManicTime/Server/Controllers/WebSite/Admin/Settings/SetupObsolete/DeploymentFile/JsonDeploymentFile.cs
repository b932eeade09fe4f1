/*
 * Describes the JSON deployment file that the old setup keeps, split into nested sections, and
 * converts it into the flat ManicTimeSettings shape of the older XML file. Sections that start
 * with defaults are read without null checks, while Paths, Database and Server may be null and are
 * read through null checks. DeploymentFileStore stamps Version and clears passwords on this same
 * object.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>The deployment file that the old setup stores; its XML form is <see cref="ManicTimeSettings"/>.</summary>
public class JsonDeploymentFile
{
    /// <summary>The file format; set by DeploymentFileStore.</summary>
    public int? Version { get; set; }
    public PathsSettings? Paths { get; set; }
    public DatabaseSettings? Database { get; set; }
    public SettingsServer? Server { get; set; }
    /// <summary>
    /// General through AutomaticVersionCheck start as new objects, so the converter can read them
    /// directly; a JSON null for one of them would replace that default.
    /// </summary>
    public GeneralSettings General { get; set; } = new();
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();
    public TrackingSettings Tracking { get; set; } = new();
    public ScreenshotsSettings Screenshots { get; set; } = new();
    public LicensingSettings Licensing { get; set; } = new();
    public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();

    /// <summary>
    /// Some names change between the forms: ComingFromAwayNotification becomes ShowAwayView,
    /// AllowEdit becomes AllowUserSettingsEdit and Schedule becomes TrackingSchedule. Server is
    /// assigned by reference, so the result and the file share one SettingsServer.
    /// </summary>
    public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile file) =>
        new()
        {
            Upgrade = new() { Check = file.AutomaticVersionCheck.Enabled },
            DataDir = file.Paths?.DataDir,
            DatabasePassword = file.Database?.Password,
            License = file.Licensing.License,
            AllowUserSettingsEdit = file.General.AllowEdit,
            ShowTrayIcon = file.PrivacyAndNotifications.ShowTrayIcon,
            ShowAwayView = file.PrivacyAndNotifications.ComingFromAwayNotification,
            AwayWhenInactiveFor = file.Tracking.AwayWhenInactiveFor,
            AllowOffTheRecord = file.Tracking.AllowOffTheRecord,
            TrackPrivateBrowsing = file.Tracking.TrackPrivateBrowsing,
            TrackingSchedule = file.Tracking.Schedule,
            TrackingLists = file.Tracking.TrackingLists,
            EnableScreenshots = file.Screenshots.EnableScreenshots,
            Server = file.Server
        };
}

public class PathsSettings
{
    public string? DataDir { get; set; }
}

public class DatabaseSettings
{
    public string? Password { get; set; }
}

public class GeneralSettings
{
    public bool AllowEdit { get; set; }
}

public class PrivacyAndNotificationsSettings
{
    /// <summary>
    /// Nullable, unlike the other flags here, so an absent value reaches
    /// ManicTimeSettings.ShowTrayIcon as null rather than false.
    /// </summary>
    public bool? ShowTrayIcon { get; set; }
    public bool ComingFromAwayNotification { get; set; }
}

public class TrackingSettings
{
    public int AwayWhenInactiveFor { get; set; }
    public bool AllowOffTheRecord { get; set; }
    public bool TrackPrivateBrowsing { get; set; }
    public TrackingScheduleDto? Schedule { get; set; }
    public TrackingListsDto? TrackingLists { get; set; }
}

public class ScreenshotsSettings
{
    public bool EnableScreenshots { get; set; }
}

public class LicensingSettings
{
    /// <summary>"trial", or the licence name and key on two lines.</summary>
    public string? License { get; set; }
}

public class AutomaticVersionCheckSettings
{
    public bool Enabled { get; set; }
}

/// <summary>
/// Automatic is 0, so default(ApproveTagsType) is Automatic.
/// </summary>
public enum ApproveTagsType
{
    Automatic,
    Manual
}

public class SettingsServer
{
    public string? Url { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so a file without timelines still yields
    /// something to iterate.
    /// </summary>
    public SettingsServerTimelineDto[] Timelines { get; set; } = [];
    public bool PublishScreenshots { get; set; }
    public int? SyncInterval { get; set; }
    /// <summary>
    /// Null when the option didn't parse. ApprovedTagTypeMapper ignores case, so "manual" gives
    /// Manual, and it also accepts numeric text such as "1".
    /// </summary>
    public ApproveTagsType? ApproveTagsType { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }

    /// <summary>The setup form's option for tags loaded from the server; an unknown option gives none.</summary>
    public static ApproveTagsType? ApprovedTagTypeMapper(string? option) =>
        Enum.TryParse<ApproveTagsType>(option, true, out var type) ? type : null;
}

/// <summary>A timeline the tracker publishes to the server.</summary>
public class SettingsServerTimelineDto
{
    public string? Home { get; set; }
    public string? SchemaName { get; set; }
}

/// <summary>The old tracker's XML settings file (ManicTimeSettings.xml).</summary>
public class ManicTimeSettings
{
    /// <summary>
    /// The converter always fills this from AutomaticVersionCheck.Enabled.
    /// </summary>
    public UpgradeSettings? Upgrade { get; set; }
    public string? DataDir { get; set; }
    public string? DatabasePassword { get; set; }
    /// <summary>
    /// Holds the same text as LicensingSettings.License, copied unchanged.
    /// </summary>
    public string? License { get; set; }
    public bool AllowUserSettingsEdit { get; set; }
    public bool? ShowTrayIcon { get; set; }
    public bool ShowAwayView { get; set; }
    public int AwayWhenInactiveFor { get; set; }
    public bool AllowOffTheRecord { get; set; }
    public bool TrackPrivateBrowsing { get; set; }
    public TrackingScheduleDto? TrackingSchedule { get; set; }
    public TrackingListsDto? TrackingLists { get; set; }
    public bool EnableScreenshots { get; set; }
    public SettingsServer? Server { get; set; }
}

public class UpgradeSettings
{
    public bool Check { get; set; }
}
