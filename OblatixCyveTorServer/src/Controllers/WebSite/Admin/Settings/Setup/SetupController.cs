/*
 * Serves the admin endpoints under ui-api/setup that read, check and save the deployment settings
 * given to tracker clients. Each action first asserts that the caller's token allows the
 * CreateSetup operation. Get returns the stored deployment content from a settings snapshot.
 * CheckUser checks a client account against the user database or, for other authentication types,
 * against Windows credentials. Post builds a fresh DeploymentFileDto from the form, commits it to
 * global settings and returns it as an indented camel-case JSON attachment.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller {
	readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	readonly GlobalAppSettings _globalAppSettings;
	readonly IUserDatabase _userDatabase;
	readonly ILogger<SetupController> _logger;

	public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger) =>
		(_authorizationTokenAccessor, _globalAppSettings, _userDatabase, _logger) =
			(authorizationTokenAccessor, globalAppSettings, userDatabase, logger);

	[Authorize]
	[HttpGet]
	[Route("")]
	public DeploymentFileDto Get() {
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

		var snapshot = _globalAppSettings.GetSnapshot();
		var setup = snapshot.GetDeploymentContent();
		// The stored content must exist and its members must validate, otherwise the assertion
		// fails instead of returning partial settings.
		setup.AssertIsNotNull(validateMembers: true);

		return setup;
	}

	[Authorize]
	[HttpGet]
	[Route("checkUser")]
	public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken) {
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

		try {
			if (string.IsNullOrEmpty(clientUsername)) {
				return ClientValidStatus.Invalid;
			}

			var snapshot = _globalAppSettings.GetSnapshot();

			// With CyveTor authentication the account is looked up by key; any other type is
			// treated as a Windows account.
			if (snapshot.AuthenticationType() == "CyveTor") {
				// The key is trimmed and lower-cased, so "  Bob " and "bob" find the same user.
				var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", clientUsername.Trim().ToLower()), cancellationToken);

				if (users.Length == 0) {
					return ClientValidStatus.Invalid;
				}

				// With no user the result is Invalid, if every match is locked it is NotFound, and
				// with one unlocked match it is Valid. Two unlocked matches make SingleOrDefault
				// throw, and the catch below turns that into Invalid.
				var user = users.SingleOrDefault(a => a.LockSecret == null);
				return user == null ? ClientValidStatus.NotFound : ClientValidStatus.Valid;
			} else {
				var upnParts = clientUsername.Split('\\');

				if (upnParts.Length != 2) {
					return ClientValidStatus.Invalid;
				} else {
					// When the password is not being changed, the one already stored in the
					// deployment file is checked instead of the submitted value.
					if (!updateClientPassword) {
						var deploymentFile = snapshot.GetDeploymentFile();
						deploymentFile.AssertIsNotNull(validateMembers: false);

						clientPassword = deploymentFile?.Server?.Password;
					}

					return CheckWindowsUser(upnParts[0], upnParts[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
				}
			}
		} catch (Exception error) {
			_logger.LogError(error, "Error checking user {user}", clientUsername);
			return ClientValidStatus.Invalid;
		}
	}

	[Authorize]
	[HttpPost]
	[Route("")]
	public async Task<object> Post([FromForm] SetupPostViewModel model, CancellationToken cancellationToken) {
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

		var setup = new DeploymentFileDto();

		// The data folder is written only for the "custom" option with a non-empty path; otherwise
		// Paths stays unset and is left out of the JSON.
		if (model.DataFolderOption == "custom") {
			if (!string.IsNullOrEmpty(model.DataFolder)) {
				setup.Paths = new ClientSettingsPathsDto {
					DataDir = model.DataFolder
				};
			}
		}

		// The whole server section is added only when a non-blank URL is given.
		if (!string.IsNullOrEmpty(model.ServerUrl?.Trim())) {
			ClientSettingsServerDto? server = new() {
				Url = model.ServerUrl!.Trim()
			};

			var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

			if (authenticationType == "CyveTor") {
				if (!string.IsNullOrEmpty(model.ClientUsername?.Trim())) {
					server.Username = model.ClientUsername!.Trim();

					// The lookup uses the lower-cased name, while the stored Username keeps the
					// trimmed case as typed.
					var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", server.Username.ToLower()));
					var user = users.SingleOrDefault(a => a.LockSecret == null);
					// AccessToken stays null when no unlocked user matches.
					server.AccessToken = user?.Token;
				}
			} else {
				if (!string.IsNullOrEmpty(model.ClientUsername?.Trim())) {
					server.Username = model.ClientUsername.Trim();

					if (!string.IsNullOrEmpty(server.Username)) {
						// Without a password update, the password already stored in the deployment
						// content is reused so the saved file keeps it.
						if (model.UpdateClientPassword) {
							server.Password = model.ClientPassword;
						} else {
							var snapshot = _globalAppSettings.GetSnapshot();
							var environmentSetup = snapshot.GetDeploymentContent();

							environmentSetup.AssertIsNotNull(validateMembers: false);

							server.Password = environmentSetup?.Server?.Password;
						}
					} else {
						server.Password = null;
					}
				}
			}

			setup.Server = server;
		}

		setup.AssertIsNotNull();

		// CancellationToken.None keeps an aborted request from interrupting the write, and
		// disposing the updater ends the update scope after the commit.
		using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None)) {
			updater.SetDeploymentContent(setup);

			await updater.CommitAsync(CancellationToken.None);
		}

		Response.ContentType = Oblatix.CyveTor.Shared.Http.MediaTypes.ApplicationJson;

		Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");

		// Null values are ignored, so unset sections such as Paths or Server are left out of the
		// downloaded file.
		return Json(setup, new JsonSerializerSettings {
			Formatting = Formatting.Indented,
			NullValueHandling = NullValueHandling.Ignore,
			ContractResolver = new CamelCasePropertyNamesContractResolver()
		});
	}

	[SupportedOSPlatform("windows")]
	bool CheckWindowsUser(string domain, string username, string? password) {
		try {
			// A domain equal to the local machine name (any letter case) is checked against local
			// accounts; any other name is checked as a domain.
			var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
				? ContextType.Machine
				: ContextType.Domain;

			using var principalContext = new PrincipalContext(contextType, domain);
			return principalContext.ValidateCredentials(username, password);
		} catch (Exception error) {
			_logger.LogError(error, "Error checking Windows user {user}", username);
			return false;
		}
	}
}

/// <summary>
/// Bound from form fields by Post.
/// </summary>
public class SetupPostViewModel {
	public string? ServerUrl { get; set; }
	public string? DataFolderOption { get; set; }
	public string? DataFolder { get; set; }
	public string? LogOnAs { get; set; }
	public string? ClientUsername { get; set; }
	public string? ClientPassword { get; set; }
	public bool UpdateClientPassword { get; set; }
	public bool UpdatePassword { get; set; }

	public bool LogOnAsFollowingMtAuth { get; set; }

	public string? ClientUsernameMtAuth { get; set; }
}
