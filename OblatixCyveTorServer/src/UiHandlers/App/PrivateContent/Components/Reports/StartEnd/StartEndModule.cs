/*
 * Defines the start/end-of-work report contract. An Autofac module registers StartEndService, and
 * a user-access UI request carries the date range, optional team, user ids, grouping and
 * days-of-week filter. The request expects a response of report items plus a header, and the
 * header record is filled by copying the fields of a StartEndHeader.
 */
using Autofac;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// Its registrations apply only when this module is loaded into the Autofac container.
/// </summary>
public class StartEndModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // SingleInstance gives every resolution the same StartEndService, so any state it holds is
        // shared by all requests.
        builder.RegisterType<StartEndService>().SingleInstance();
    }
}

/// <summary>
/// Запрос отчета переходом на/с работы
/// </summary>
[UiRequest(UiRequestAccess.User)]
public record StartEndReportsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int GroupBy,
    string DaysOfWeek
) : IRequest<StartEndReportsResponse>;
/// <summary>
/// Ответ отчета переходов на/с работы
/// </summary>
public record StartEndReportsResponse(
    StartEndReportItem[] Items,
    StartEndReportHeader Header
);
/// <summary>
/// Общие данные таблицы переходов на/с работы
/// </summary>
public record StartEndReportHeader(
    int? AverageStartTime,
    bool AverageStartTimeOk,
    int? AverageEndTime,
    bool AverageEndTimeOk,
    int? AverageDuration,
    bool? AverageDurationOk,
    int? TotalLateForWork,
    int? TotalEarlyLeave,
    bool TotalLateForWorkOk,
    bool TotalEarlyLeaveOk,
    bool RequiredPresenceEnabled,
    bool ExpectedUserWorkHoursEnabled
)
{
    /// <summary>
    /// Maps each StartEndHeader field to the parameter of the same name, in declaration order. The
    /// arguments are positional, so a field added to either type needs a matching argument here.
    /// Same-typed neighbours such as TotalLateForWork and TotalEarlyLeave would compile even if
    /// swapped, so the order must stay aligned with the parameters.
    /// </summary>
    public static StartEndReportHeader CreateFromResult(StartEndHeader model) => new(
                model.AverageStartTime,
                model.AverageStartTimeOk,
                model.AverageEndTime,
                model.AverageEndTimeOk,
                model.AverageDuration,
                model.AverageDurationOk,
                model.TotalLateForWork,
                model.TotalEarlyLeave,
                model.TotalLateForWorkOk,
                model.TotalEarlyLeaveOk,
                model.RequiredPresenceEnabled,
                model.ExpectedUserWorkHoursEnabled
    );
}
