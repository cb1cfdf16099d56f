/*
 * App-access UI request for the categories-by-time report. It carries the date, user, team, day
 * and hour fields that the source reader consumes, plus GroupByTime.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

[UiRequest(UiRequestAccess.App)]
public record GetCategoriesByTimeRequest(
    DateOnly From,
    DateOnly To,
    string[] UserIds,
    int? TeamId,
    int GroupByTime,
    string DaysOfWeek,
    string HoursOfDay) : IRequest<GetCategoriesByTimeResponse>, ICategoriesRequest;
