/*
 * Declares a mediator request carrying a date range, a category name, user and optional team
 * filters, and day and hour filter strings, answered by a response that wraps one hourly usage
 * model.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

[UiRequest(UiRequestAccess.PrivateContent)]
public record GetSingleCategoryByHourRequest(
    DateOnly From,
    DateOnly To,
    string CategoryName,
    string[] UserIds,
    int? TeamId,
    string DaysOfWeek,
    string HoursOfDay) : IRequest<GetSingleCategoryByHourResponse>;

public record GetSingleCategoryByHourResponse(SingleGroupByHoursUsageModel Data);
