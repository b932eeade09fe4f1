/*
 * Serves the admin endpoints that produce, check and download the tracker client's deployment
 * settings. Get returns the stored deployment content after passing it through UpgradeIfNeeded.
 * CheckUser validates a client account: against the user database when authentication is
 * "ManicTime", otherwise as Windows credentials. Post builds a new deployment file from the form
 * and writes it into global settings unless the token carries ModifyNotAllowed, then returns it as
 * a JSON attachment. Each action first asserts CreateSetup on the caller's token. When no new
 * password is submitted, CheckUser and Post fall back to the password already held in the stored
 * deployment content.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using static Oblatix.ManicTime.Shared.Helpers.StringExtensions;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [HttpGet]
    [Authorize]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        var snapshot = _globalAppSettings.GetSnapshot();
        var deploymentFile = snapshot.GetDeploymentContent();
        // The stored content goes through UpgradeIfNeeded before it is returned; only this action
        // passes true as the flag.
        DeploymentFileStore.UpgradeIfNeeded(deploymentFile, true);
        return deploymentFile;
    }

    [HttpGet]
    [Authorize]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string? clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        // A token with ModifyNotAllowed gets Success without the account being checked at all.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return ClientValidStatus.Success;
        }

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var snapshot = _globalAppSettings.GetSnapshot();
            // Any authentication type other than "ManicTime" is handled as a Windows account in
            // DOMAIN\name form. For example, "CORP\name" splits into two parts and is checked,
            // while "name" or "a\b\c" returns Invalid.
            if (snapshot.AuthenticationType() != "ManicTime")
            {
                var usernameParts = clientUsername.Split('\\');
                if (usernameParts.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // Without a new password, the one saved in the stored deployment file is checked
                // instead; a missing file or Server section leaves it null.
                if (updateClientPassword == false)
                {
                    var deploymentFile = snapshot.GetDeploymentFile();
                    DeploymentFileStore.UpgradeIfNeeded(deploymentFile, false);
                    clientPassword = deploymentFile?.Server?.Password;
                }

                return CheckWindowsUser(usernameParts[0], usernameParts[1], clientPassword) ? ClientValidStatus.Success : ClientValidStatus.Invalid;
            }

            // The key is lowercased before the lookup, so "Admin" and "admin" query the same key.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
            if (users.Length == 0)
            {
                return ClientValidStatus.Invalid;
            }

            // Only users without a LockSecret count, and if every match has one the result is
            // LocallyCreated. SingleOrDefault throws when two unlocked users match, and the catch
            // below then returns Invalid.
            var user = users.SingleOrDefault(a => a.LockSecret == null);
            return user == null ? ClientValidStatus.LocallyCreated : ClientValidStatus.Success;
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as Invalid instead of surfacing as an error.
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [HttpPost]
    [Authorize]
    [Route("")]
    public async Task<object> Post([FromForm] SetupPostViewModel model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        // The file starts empty, so only values from the form and the carried-forward password end
        // up in it.
        var deploymentFile = new DeploymentFileDto();
        // A data folder is written only when "custom" is chosen and a folder is given; otherwise
        // Paths stays unset.
        if (model.DataFolderOption == "custom" && string.IsNullOrEmpty(model.DataFolder) == false)
        {
            deploymentFile.Paths = new()
            {
                DataDir = model.DataFolder
            };
        }

        // Without a server URL, no Server section is written and the username and password fields
        // are ignored.
        if (string.IsNullOrEmpty(model.ServerUrl?.Trim()) == false)
        {
            var connection = new ClientSettingsServerDto()
            {
                Url = model.ServerUrl.Trim()
            };

            if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
            {
                if (string.IsNullOrEmpty(model.ClientUsername?.Trim()) == false)
                {
                    connection.Username = model.ClientUsername.Trim();
                    // With ManicTime authentication, the client receives the unlocked user's token
                    // rather than a password. When no unlocked user matches, AccessToken stays
                    // null.
                    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", connection.Username.ToLower()), CancellationToken.None);
                    var user = users.SingleOrDefault(a => a.LockSecret == null);
                    connection.AccessToken = user?.Token;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(model.ClientUsername?.Trim()) == false)
                {
                    connection.Username = model.ClientUsername.Trim();
                    
                    if (string.IsNullOrEmpty(connection.Username) == false)
                    {
                        // This matches CheckUser: unless a new password is submitted, the password
                        // from the current stored deployment content is copied forward.
                        if (model.UpdateClientPassword)
                        {
                            connection.Password = model.ClientPassword;
                        }
                        else
                        {
                            var deploymentFileOld = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                            DeploymentFileStore.UpgradeIfNeeded(deploymentFileOld, false);
                            connection.Password = deploymentFileOld?.Server?.Password;
                        }
                    }
                    else
                    {
                        connection.Password = null;
                    }
                }
            }

            deploymentFile.Server = connection;
        }
        
        DeploymentFileStore.SaveJsonContentLatest(deploymentFile);
        // The marker is set after SaveJsonContentLatest has been called, and before the file is
        // stored and returned.
        deploymentFile._override = "forbid";
        // Tokens with ModifyNotAllowed still receive the generated file, but global settings are
        // left unchanged.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed) == false)
        {
            var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            // The updater is disposed whether the commit finishes or throws.
            using (updater)
            {
                updater.SetDeploymentContent(deploymentFile);
                await updater.CommitAsync(CancellationToken.None);
            }
        }

        Response.ContentType = MediaTypes.ApplicationJson;
        // The response becomes a download named ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
        // The output is indented camelCase JSON with nulls omitted, so unset sections such as
        // Paths or Server are left out entirely.
        return Json(deploymentFile, new JsonSerializerSettings()
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domainName, string username, string? password)
    {
        // A domain equal to the local machine name, compared case-insensitively, is validated
        // against local accounts; any other name is treated as a domain. For example, "MYPC\name"
        // on machine MYPC uses ContextType.Machine.
        var contextType = domainName.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;

        // Failures such as an unreachable domain are logged and reported as false instead of
        // propagating.
        try
        {
            using var context = new PrincipalContext(contextType, domainName);
            return context.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }
}
