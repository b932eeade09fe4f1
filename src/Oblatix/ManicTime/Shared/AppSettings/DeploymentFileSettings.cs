using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The tracker's settings file (setup) and the old deployment file (setup-obsolete), one key each.</summary>
public static partial class GlobalAppSettingsExtensions
{
    private const string DeploymentContentKey = "deployment.content";
    private const string DeploymentFileKey = "deployment.file";

    public static DeploymentFileDto? GetDeploymentContent(this GlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto>(DeploymentContentKey);

    public static JsonDeploymentFile? GetDeploymentFile(this GlobalAppSettingsSnapshot snapshot) => snapshot.Get<JsonDeploymentFile>(DeploymentFileKey);

    public static void SetDeploymentContent(this GlobalAppSettingsUpdater updater, DeploymentFileDto content) => updater.Set(DeploymentContentKey, content);

    public static void SetDeploymentFile(this GlobalAppSettingsUpdater updater, JsonDeploymentFile file) => updater.Set(DeploymentFileKey, file);
}
