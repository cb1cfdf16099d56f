using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

/// <summary>
/// The day-by-day arrival and departure of one row of the report: its team or users; GroupBy is the report's grouping.
/// </summary>
[UiRequest(UiRequestAccess.User)]
public record StartEndReportDetailsRequest(DateOnly From, DateOnly To, int? TeamId, string[] UserIds, int? GroupBy, string? DaysOfWeek)
    : IRequest<StartEndReportDetailsResponse>;

public record StartEndReportDetailsResponse(StartEndReportDetailItemModel[]? Items, StartEndReportDetailsHeaderModel Header);

public record StartEndReportDetailsHeaderModel : StartEndReportHeader
{
    private StartEndReportDetailsHeaderModel(StartEndReportHeader header) : base(header)
    {
    }

    public static new StartEndReportDetailsHeaderModel CreateFromResult(StartEndHeader model) => new(StartEndReportHeader.CreateFromResult(model));
}
