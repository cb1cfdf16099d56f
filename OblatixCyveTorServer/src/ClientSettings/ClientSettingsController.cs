using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// The tracking clients' licence in the client settings.
/// </summary>
[Route("ui-api/clientSettings")]
public class ClientSettingsController(ClientSettingsService clientSettingsService, IAuthorizationTokenAccessor authorizationTokenAccessor) : Controller
{
    /// <summary>
    /// [Authorize] only requires a signed-in user. The token must also allow EditSettings, and that
    /// is checked before anything is stored.
    /// </summary>
    [Authorize]
    [HttpPost("license")]
    public async Task PostLicense([FromBody] ClientLicenseDto license, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        await clientSettingsService.SetClientLicenseAsync(license, cancellationToken).ConfigureAwait(false);
    }
}
