using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

/// <summary>
/// The caller's leave chart for a calendar year; 0 means this year.
/// </summary>
[UiRequest]
public record GetPersonalLeaveChartRequest(int Year) : IRequest<GetPersonalLeaveChartResponse>;

public record GetPersonalLeaveChartResponse(LeaveChartHeaderItem[] HeaderItems, LeaveChartModelItem[] Items);
