using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

/// <summary>
/// The deployment files as the settings store keeps them: stamped with the format they were written
/// in (the derived value), passwords included. What is shown drops the passwords; the callers that keep
/// the stored password read them back. There is one format so far: an unstamped file is in it.
/// </summary>
public static class DeploymentFileStore
{
    private const int LatestVersion = 1;

    public static void SaveJsonContentLatest(DeploymentFileDto content) => content.Version = LatestVersion;

    public static void UpgradeIfNeeded(DeploymentFileDto? content, bool removePasswords)
    {
        if (content == null)
        {
            return;
        }

        content.Version ??= LatestVersion;
        if (removePasswords && content.Server != null)
        {
            content.Server.Password = null;
        }
    }

    public static void UpgradeIfNeeded(JsonDeploymentFile? file, bool removePasswords)
    {
        if (file == null)
        {
            return;
        }

        file.Version ??= LatestVersion;
        if (removePasswords)
        {
            RemovePasswords(file);
        }
    }

    public static void UpdateDerivedValues(JsonDeploymentFile file) => file.Version = LatestVersion;

    public static void RemoveDerivedValues(JsonDeploymentFile file, bool removePasswords)
    {
        file.Version = null;
        if (removePasswords)
        {
            RemovePasswords(file);
        }
    }

    private static void RemovePasswords(JsonDeploymentFile file)
    {
        if (file.Server != null)
        {
            file.Server.Password = null;
        }

        if (file.Database != null)
        {
            file.Database.Password = null;
        }
    }
}
