/*
 * Declares the request for a personal dashboard on one date and its response, which carries four
 * model parts: header, progress, untagged time and work history.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

[UiRequest(UiRequestAccess.ProxyAndImpersonation)]
public record GetPersonalDashboardRequest(DateOnly Date) : IRequest<GetPersonalDashboardResponse>;

public record GetPersonalDashboardResponse(PersonalDashboardHeaderModel HeaderData, PersonalDashboardProgressModel ProgressData, PersonalDashboardUntaggedTimeModel UntaggedTimeData, PersonalDashboardWorkHistoryModel WorkHistoryData)
{
	/// <summary>
	/// A single shared instance whose four parts are all null.
	/// </summary>
	public static GetPersonalDashboardResponse Empty = new GetPersonalDashboardResponse(null, null, null, null);
}
