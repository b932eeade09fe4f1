/*
 * Serves the admin license page under ui-api/license. GET returns the stored license, GET check
 * tests a name and key pair without saving it, and POST saves either a trial or a keyed license.
 * All three actions require an authenticated caller with the EditSettings operation. The two reads
 * return null or the Null result when that operation is missing, while POST calls AssertAuthorized
 * instead. The stored license goes through LicenseReader and LicenseWriter, while the check goes
 * through the cache store's GetLicenseInformation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ICacheStore _licenseDataProvider;
    private readonly LicenseReader _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<ICacheStore>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        // A caller without EditSettings gets no license data rather than an error.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return null;

        var license = _licenseReader.Read();
        if (license == null)
            return null;

        // Trial licenses report only their type and user limit; name, key and upgrade date stay
        // null.
        if (license.Key.Type == LicenseKeyType.Trial)
            return new LicenseViewModel { LicenseType = "trial", Quantity = license.Manual.MaximumNumberOfUsers };

        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.Key.Name,
            LicenseKey = license.Key.Value,
            FreeUpgradeExpirationDate = license.Manual.ExpirationDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Manual.MaximumNumberOfUsers
        };

    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return LicenseCheckResult.Null;

        // Trimming keeps stray spaces around a pasted name or key from failing the lookup; null
        // inputs stay null.
        var license = _licenseDataProvider.GetLicenseInformation(licenseName?.Trim(), licenseKey?.Trim());
        if (license == null)
            return LicenseCheckResult.InvalidLicenseKey;

        // The unknown-key test comes first, so a key that is both unknown and expired reports
        // Invalid.
        if (license.IsExpired)
            return LicenseCheckResult.Expired;

        // A null error message is what marks the key as accepted.
        return new LicenseCheckResult(null, license.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue), license.MaximumNumberOfUsers);
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        // A token authorized for ModifyNotAllowed ends the request here, before the EditSettings
        // assertion, and nothing is saved.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        LicenseRecord license;
        switch (viewModel.LicenseType)
        {
            case "trial":
                license = LicenseRecord.TrialLicense;
                break;
            case "license":
                // The null-forgiving operators only silence warnings; a missing name or key is
                // passed on as null.
                license = LicenseRecord.FromKeyString(viewModel.LicenseName!, viewModel.LicenseKey!);
                break;
            // Any other LicenseType, including null, returns without writing anything.
            default:
                return;
        }

        await _licenseWriter.WriteLicenseAsync(license, cancellationToken);
    }
}
