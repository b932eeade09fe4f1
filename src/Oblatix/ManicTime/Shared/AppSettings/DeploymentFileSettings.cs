using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The deployment file, stored under one key: setup reads and writes it as the tracker's settings file,
/// setup-obsolete as the old deployment file, and both checkUser calls read its server password.
/// </summary>
public static partial class GlobalAppSettingsExtensions
{
    private const string DeploymentFileKey = "deployment.file";

    public static DeploymentFileDto? GetDeploymentContent(this GlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto>(DeploymentFileKey);

    public static JsonDeploymentFile? GetDeploymentFile(this GlobalAppSettingsSnapshot snapshot) => snapshot.Get<JsonDeploymentFile>(DeploymentFileKey);

    public static void SetDeploymentContent(this GlobalAppSettingsUpdater updater, DeploymentFileDto content) => updater.Set(DeploymentFileKey, content);

    public static void SetDeploymentFile(this GlobalAppSettingsUpdater updater, JsonDeploymentFile file) => updater.Set(DeploymentFileKey, file);
}
