/*
 * Holds the values the setup form posts, which are optional strings except the
 * UpdateClientPassword flag, and declares ClientValidStatus with three values.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

public class SetupPostViewModel
{
    public string? DataFolderOption { get; set; }
    public string? DataFolder { get; set; }
    public string? ServerUrl { get; set; }
    public string? ClientUsername { get; set; }
    public string? ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
}

public enum ClientValidStatus
{
    Success,
    Invalid,
    LocallyCreated
}
