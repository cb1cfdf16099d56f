/*
 * Serves the admin endpoints for the outgoing SMTP account, which is read from snapshots and
 * written only to the server-wide settings scope. Each endpoint asserts the EditSettings operation
 * first. The account endpoints also carry the IsNotCloud policy, while the test and demo mail
 * endpoints only require sign-in. Saving validates the form against the predefined provider list,
 * then replaces the connection fields with the chosen provider's values unless Custom is picked.
 * It then writes every field through one updater and commits once.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Settings;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;

[Route("ui-api/mailingSettings")]
public class MailingSettingsController(
	PredefinedSmtpProviderDic predefinedSmtpProviderDic,
	Mailer mailer,
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	GlobalAppSettings globalAppSettings,
	TranslationCache translationCache,
	ILogger<MailingSettingsController> logger)
	: Controller
{
	private readonly PredefinedSmtpProviderDic _predefinedSmtpProviderDic = predefinedSmtpProviderDic;
	private readonly Mailer _mailer = mailer;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
	private readonly TranslationCache _translationCache = translationCache;
	private readonly ILogger<MailingSettingsController> _logger = logger;

	#region Endpoints

	/// <summary>
	/// Gets list of predefined SMTP Providers.
	/// </summary>
	[Authorize(Policy = "IsNotCloud")]
	[HttpGet]
	[Route("getPredefinedSmtpProviders")]
	public object GetPredefinedSmtpProviders()
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditSettings);
		return _predefinedSmtpProviderDic.GetAll();
	}

	/// <summary>
	/// Gets the mailing settings.
	/// </summary>
	/// <returns></returns>
	[Authorize(Policy = "IsNotCloud")]
	[HttpGet]
	[Route("getMailingSettings")]
	public EmailSettings GetMailingSettings()
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditSettings);

		var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

		return new EmailSettings(globalAppSettingsSnapshot);
	}

	/// <summary>
	/// Removes the email account settings.
	/// </summary>
	[Authorize(Policy = "IsNotCloud")]
	[HttpPost]
	[Route("removeEmailAccount")]
	public async Task RemoveEmailAccount()
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditSettings);

		// Clears the account from the same server-wide scope that PostMailingSettings writes to.
		using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(default);
		updater.DeleteEmailSettings();
		await updater.CommitAsync(default);
	}

	/// <summary>
	/// Saves mailing settings.
	/// </summary>
	[Authorize(Policy = "IsNotCloud")]
	[HttpPost]
	[Route("postMailingSettings")]
	public async Task PostMailingSettings(
		string fromMail,
		string fromMailAddress,
		int predefinedSmtpProviderId,
		int? port,
		string hostName,
		bool sslEnabled,
		bool authEnabled,
		string username,
		string password,
		bool passwordChanged)
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditSettings);

		var providersList = _predefinedSmtpProviderDic.GetAll();

		// Validation sees the raw form values, so a predefined provider passes even with an empty
		// port and host.
		if (!ValidateMailingParams(predefinedSmtpProviderId, providersList, port, hostName, authEnabled, username, password, passwordChanged, sslEnabled))
			throw new Exception("Mailing settings validation failed.");

		// For a predefined provider, the port, host, SSL and auth values from the form are
		// discarded and taken from the provider entry.
		if (predefinedSmtpProviderId != PredefinedSmtpProviderDic.Custom)
		{
			var provider = _predefinedSmtpProviderDic.Get(predefinedSmtpProviderId);

			port = provider.Port;
			hostName = provider.HostName;
			sslEnabled = provider.SslEnabled;
			authEnabled = provider.AuthEnabled;
		}

		using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(default);
		// A blank display name, or the literal "CyveTor Report", removes the stored name instead
		// of saving it.
		if (string.IsNullOrWhiteSpace(fromMail) || fromMail == "CyveTor Report")
		{
			updater.Delete("email.fromDisplayName");
		}
		else
		{
			updater.SetEmailFromDisplayName(fromMail);
		}
		// A blank address, host or username is saved as null, and provider id 0 is saved as null
		// too.
		updater.SetEmailFromAddress(string.IsNullOrWhiteSpace(fromMailAddress) ? null : fromMailAddress);
		updater.SetEmailSmtpProviderId(predefinedSmtpProviderId != 0 ? predefinedSmtpProviderId : null);
		updater.SetEmailPort(port);
		updater.SetEmailHostName(string.IsNullOrWhiteSpace(hostName) ? null : hostName);
		updater.SetEmailAuthEnabled(authEnabled);
		updater.SetEmailSslEnabled(sslEnabled);
		updater.SetEmailUsername(string.IsNullOrWhiteSpace(username) ? null : username);

		// The password is written only when the form marks it changed, so saving without retyping
		// keeps the stored one. A null value clears it, and any other value is encoded by the
		// helper before storing.
		if (passwordChanged)
			updater.SetEmailPassword(password == null ? null : Obfuscator.Obfuscate(password));

		await updater.CommitAsync(default);
	}

	/// <summary>
	/// Sends test mail.
	/// </summary>
	[Authorize]
	[HttpPost]
	[Route("sendTestMail")]
	public async Task<ObjectResult> SendTestMail(string recipients)
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditSettings);

		// A failure is logged and returned as HTTP 500 with the exception message as Value,
		// instead of being thrown to the caller.
		try
		{
			await _mailer.SendTestMailAsync(recipients, default);
			return Ok(new { Value = "Mail sent successfully." });
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, exception.Message);
			return StatusCode(500, new { Value = exception.Message });
		}
	}

	/// <summary>
	/// Sends demo mail.
	/// </summary>
	[Authorize]
	[HttpPost]
	[Route("sendDemoMail")]
	public async Task SendDemoMail(string email, CancellationToken cancellationToken)
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditSettings);

		var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
		var emailSettings = globalAppSettingsSnapshot.GetEmail();

		// When no email settings are stored, nothing is sent and the call still succeeds.
		if (emailSettings == null)
			return;

		Translation translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

		// The demo is a monthly report with no team, sent to the given address under the
		// translated everyone subject template.
		await _mailer.SendMailAsync(
			DateTime.Now,
			email,
			null,
			false,
			translation.Mapper.GetValueOrDefault("emailMessage.everyoneSubjectTemplate"),
			CancellationToken.None,
			MailReportType.Monthly
		);
	}

	#endregion //Endpoints

	#region Help methods

	private bool ValidateMailingParams(
		int predefinedSmtpProviderId,
		List<PredefinedSmtpProvider> providersList,
		int? port,
		string hostName,
		bool authEnabled,
		string username,
		string password,
		bool passwordChanged,
		bool sslEnabled)
	{
		// The provider id must exist in the predefined list, Custom included.
		if (providersList.All(s => s.Id != predefinedSmtpProviderId))
			return false;

		if (predefinedSmtpProviderId == PredefinedSmtpProviderDic.Custom)
		{
			// A custom provider needs a port and a host name, and SSL on port 465 is rejected; for
			// example, port 587 with SSL passes.
			if (port == null || (sslEnabled && port == 465))
				return false;

			if (string.IsNullOrEmpty(hostName))
				return false;
		}

		// With authentication on, a username is always required, and a password only when it is
		// being changed.
		if (authEnabled)
		{
			if (string.IsNullOrEmpty(username))
				return false;

			if (passwordChanged && string.IsNullOrEmpty(password))
				return false;
		}

		return true;
	}

	#endregion //Help methods
}
