using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The tracker's JSON settings file (ManicTimeTrackerSettings.json).</summary>
public class DeploymentFileDto
{
    /// <summary>The file format; set by DeploymentFileStore.</summary>
    public int? Version { get; set; }
    public PathsSettings? Paths { get; set; }
    public ClientSettingsServerDto? Server { get; set; }
    /// <summary>"forbid": the tracker's user may not override these settings.</summary>
    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? AccessToken { get; set; }
}
