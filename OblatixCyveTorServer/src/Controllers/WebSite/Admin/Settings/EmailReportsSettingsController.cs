/*
 * Serves the admin endpoints for scheduled email reports. Each report is stored as two parallel
 * settings lists, a definition and a state entry, paired by the same Id. Every endpoint first
 * asserts the EditEmailReportsSettings operation on the caller's token, then either reads a
 * settings snapshot or opens an updater. Writes load both lists, change them in memory, write both
 * arrays back and commit once, so a report and its state are added or removed together. Sending
 * reads the saved definition and hands it to the mailer.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;

[Route("ui-api/emailReportsSettings")]
public class EmailReportsSettingsController(
	Mailer mailer,
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	GlobalAppSettings globalAppSettings,
	IMultitenancySettings multitenancySettings,
	TranslationCache translationCache)
	: Controller
{
	private readonly Mailer _mailer = mailer;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
	private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
	private readonly TranslationCache _translationCache = translationCache;

	#region Endpoints

	/// <summary>
	/// Gets the mailing settings.
	/// </summary>
	/// <returns></returns>
	[Authorize]
	[HttpGet]
	[Route("getMailingSettings")]
	public EmailReportsSettings GetMailingSettings(CancellationToken cancellationToken)
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditEmailReportsSettings);

		var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
		return new EmailReportsSettings(globalAppSettingsSnapshot);
	}

	/// <summary>
	/// Gets mail report.
	/// </summary>
	/// <returns></returns>
	[Authorize]
	[HttpGet]
	[Route("getMailReport")]
	public async Task<ServerMailReportSettings> GetMailReport(string mailReportId, CancellationToken cancellationToken)
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditEmailReportsSettings);

		var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

		var reports = globalAppSettingsSnapshot.GetEmailReportingReports();
		var states = globalAppSettingsSnapshot.GetEmailReportingStateReports();

		// SingleOrDefault yields null when no entry has the id and throws when two entries share
		// it; both lookups use the same id because a report and its state are paired by it.
		var report = reports.SingleOrDefault(savedReport => savedReport.Id == mailReportId);
		var state = states.SingleOrDefault(savedState => savedState.Id == mailReportId);

		//Combine report and its state
		var combinedReport = report.ToServerMailReportSettings(state) ?? new ServerMailReportSettings();

		//Load translations
		Translation translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
		// A report with no start time is shown as 00:30. The subject templates are always replaced
		// with the current translation's team and everyone texts, whatever was saved.
		combinedReport.StartTime = combinedReport.StartTime ?? new TimeSpan(00, 30, 00);
		combinedReport.TeamSubjectTemplate = translation.Mapper.GetValueOrDefault("emailMessage.teamSubjectTemplate");
		combinedReport.SubjectTemplate = translation.Mapper.GetValueOrDefault("emailMessage.everyoneSubjectTemplate");

		return combinedReport;
	}

	/// <summary>
	///  Saves mail report.
	/// </summary>
	[Authorize]
	[HttpPost]
	[Route("saveMailReport")]
	public async Task SaveMailReport(
		string mailReportId,
		int teamId,
		string recipients,
		bool isWeeklySelected,
		bool isMonthlySelected,
		bool isAnnualSelected,
		string subjectTemplate,
		string startTime)
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditEmailReportsSettings);

		// Recipients arrive as one comma-separated string, e.g. " a@x, ,b@x,a@x" becomes ["a@x",
		// "b@x"] after trimming, dropping empty entries and Distinct.
		string[] recipientsArray = recipients.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
		// Validation runs before any updater is opened, so a rejected request changes nothing.
		if (!ValidateMailReportParams(isWeeklySelected, isMonthlySelected, isAnnualSelected, recipientsArray))
			throw new Exception("Mailing rule validation failed.");

		// DeleteMailReport makes the same scope choice, so both endpoints edit the same lists.
		using var updater = _multitenancySettings.Enabled
			? await _globalAppSettings.GetUpdaterAsync(default) // Active tenant scope
			: await _globalAppSettings.GetUpdaterForGlobalScopeAsync(default); // Server-wide scope
		var emailReports = updater.GetEmailReportingReports().ToList();
		var emailReportStates = updater.GetEmailReportingStateReports().ToList();

		EmailReport report;
		EmailReportState state;

		// An empty id means create: both entries get the same new 32-hex-digit id (Guid format N,
		// no hyphens), and the state starts as a fresh object.
		if (string.IsNullOrEmpty(mailReportId))
		{
			string newId = Guid.NewGuid().ToString("N");
			report = new EmailReport { Id = newId };
			state = new EmailReportState { Id = newId };
		}
		else
		{
			report = emailReports.SingleOrDefault(emailReport => emailReport.Id == mailReportId);
			state = emailReportStates.SingleOrDefault(emailReportState => emailReportState.Id == mailReportId);
			// An unknown id, or one that has only half of the pair, ends the call silently without
			// saving.
			if (state == null || report == null)
				return;

			// An edited pair is removed here and appended again below, so it keeps its state
			// object but moves to the end of both lists.
			emailReportStates.Remove(state);
			emailReports.Remove(report);
		}

		report.IsYearlySelected = isAnnualSelected;
		report.IsMonthlySelected = isMonthlySelected;
		report.IsWeeklySelected = isWeeklySelected;
		report.Recipients = recipientsArray;
		// Team id 0 means no team and is stored as null.
		report.TeamId = teamId != 0 ? teamId : null;
		report.Subject = subjectTemplate;
		// For example, "08:15" parses to 8 h 15 min; text that TimeSpan.Parse cannot read throws
		// before CommitAsync, so nothing is saved.
		report.TimeOfDay = TimeSpan.Parse(startTime);

		emailReportStates.Add(state);
		emailReports.Add(report);

		updater.SetEmailReportingReports(emailReports.ToArray());
		updater.SetEmailReportingStateReports(emailReportStates.ToArray());
		await updater.CommitAsync(default);
	}

	/// <summary>
	/// Deletes mail report.
	/// </summary>
	[Authorize]
	[HttpPost]
	[Route("deleteMailReport")]
	public async Task DeleteMailReport(string mailReportId)
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditEmailReportsSettings);

		// No id, or an id missing from either list, makes the call a silent no-op.
		if (string.IsNullOrEmpty(mailReportId))
			return;

		using var updater = _multitenancySettings.Enabled
			? await _globalAppSettings.GetUpdaterAsync(default) // Active tenant scope
			: await _globalAppSettings.GetUpdaterForGlobalScopeAsync(default); // Server-wide scope

		var reports = updater.GetEmailReportingReports().ToList();
		var states = updater.GetEmailReportingStateReports().ToList();

		var report = reports.SingleOrDefault(savedReport => savedReport.Id == mailReportId);
		var state = states.SingleOrDefault(savedState => savedState.Id == mailReportId);

		if (report == null || state == null) 
			return;

		reports.Remove(report);
		states.Remove(state);

		updater.SetEmailReportingReports(reports.ToArray());
		updater.SetEmailReportingStateReports(states.ToArray());
		await updater.CommitAsync(default);
	}

	/// <summary>
	/// Sends mail report.
	/// </summary>
	[Authorize]
	[HttpPost]
	[Route("sendMailReport")]
	public async Task SendMailReport(string mailReportId)
	{
		AuthorizationTokenExtensions.AssertAuthorized(_authorizationTokenAccessor.Token, Operation.EditEmailReportsSettings);

		var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

		// Only the saved definition is used; an unknown id sends nothing.
		var report = globalAppSettingsSnapshot.GetEmailReportingReports().SingleOrDefault(emailReport => emailReport.Id == mailReportId);
		if (report == null) 
			return;

		// Selected periods become report types in the order Annual, Monthly, Weekly.
		var reportTypeList = new List<MailReportType>();
		if (report.IsYearlySelected)
			reportTypeList.Add(MailReportType.Annual);

		if (report.IsMonthlySelected)
			reportTypeList.Add(MailReportType.Monthly);

		if (report.IsWeeklySelected)
			reportTypeList.Add(MailReportType.Weekly);

		// Recipients are joined with newlines, a team id of 0 is passed as null, and no request
		// token is passed, so sending does not follow request cancellation.
		await _mailer.SendMailAsync(
			DateTime.Now,
			string.Join("\n", report.Recipients),
			report.TeamId == 0 ? null : report.TeamId,
			true,
			report.Subject,
			CancellationToken.None,
			reportTypeList.ToArray()
		);
	}

	#endregion //Endpoints

	#region Help methods

	/// <summary>
	/// Returns false when no period is selected or the recipient list is empty; SaveMailReport
	/// turns false into an exception.
	/// </summary>
	private bool ValidateMailReportParams(
		bool isWeeklySelected,
		bool isMonthlySelected,
		bool isAnnualSelected,
		string[] recipientsArray)
	{
		if (!isWeeklySelected
			&& !isMonthlySelected
			&& !isAnnualSelected)
			return false;

		if (!recipientsArray.Any()) 
			return false;

		return true;
	}

	#endregion //Help methods
}
