/*
 * Serves the admin license endpoints under ui-api/license: reading the stored license, checking a
 * candidate name and key, and saving new keys. Get maps what LicenseReader returns into a view
 * model, Check asks LicenseDataProvider to validate without storing anything, and Post hands keys
 * to LicenseWriter. Every endpoint needs an authenticated user whose token also grants
 * EditSettings; Get and Check return an empty result when it doesn't, while Post calls
 * AssertAuthorized instead.
 */
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseReader _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// Dependencies are resolved from the service provider rather than injected directly; any of
    /// them missing throws at construction.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        // [Authorize] only requires sign-in, so the EditSettings permission is checked here on the
        // token.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
        {
            return null;
        }

        var license = _licenseReader.Read();
        // No stored license gives the same null response as a missing permission.
        if (license == null)
        {
            return null;
        }

        // Trial responses carry only the quantity; name, key, hash and expiry are omitted.
        if (license.Info.LicenseType == LicenseTypeEnum.Trial)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.Properties.Quantity
            };
        }

        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.Info.Name,
            LicenseKey = license.Info.Key,
            FreeUpgradeExpirationDate = license.Properties.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Properties.Quantity,
            LicenseKeyHash = license.Properties.LicenseKeyHash
        };
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
        {
            // Lacking permission yields LicenseCheckResult.Null, which is a different result from
            // InvalidLicenseKey.
            return LicenseCheckResult.Null;
        }

        // Whitespace is trimmed from both values before validation; null passes through unchanged.
        ValidLicense? validLicense = _licenseDataProvider.GetValidLicenseOrNull(licenseName?.Trim(), licenseKey?.Trim());
        if (validLicense == null)
        {
            return LicenseCheckResult.InvalidLicenseKey;
        }

        // A key that validates but has expired is reported separately from an invalid key.
        if (validLicense.LicenseKeyExpired)
        {
            return LicenseCheckResult.Expired;
        }

        // A passing check carries the upgrade expiry at midnight and the licensed quantity, with
        // the first argument left null.
        return new LicenseCheckResult(null,
            validLicense.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue),
            validLicense.Quantity);
    }


    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        // Post returns no value, so the permission check goes through AssertAuthorized rather than
        // an early return.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        LicenseKeys licenseKeys;
        switch (viewModel.LicenseType)
        {
            case "license":
                // Name and key are passed on as received, without the trimming that Check applies.
                licenseKeys = LicenseKeys.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                // Choosing trial stores the empty key set instead of a name and key.
                licenseKeys = LicenseKeys.NoLicenseKeys;
                break;
            // An unknown license type is silently ignored and nothing is saved.
            default:
                return;
        }

        // The chosen keys replace whatever is stored, and the request's cancellation token is
        // passed through to the write.
        await _licenseWriter.ReplaceLicenseKeysAsync(licenseKeys, cancellationToken).ConfigureAwait(false);
    }
}
