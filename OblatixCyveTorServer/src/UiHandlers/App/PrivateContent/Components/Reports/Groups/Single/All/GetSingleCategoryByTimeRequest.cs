/*
 * Declares a mediator request with the hourly request's filters plus an optional result cap and an
 * integer GroupByTime value.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

[UiRequest(UiRequestAccess.PrivateContent)]
public record GetSingleCategoryByTimeRequest(
    DateOnly From,
    DateOnly To,
    string CategoryName,
    int? MaxResultCount,
    string[] UserIds,
    int? TeamId,
    int GroupByTime,
    string DaysOfWeek,
    string HoursOfDay) : IRequest<GetSingleCategoryByTimeResponse>;

/// <summary>
/// Unlike the hourly response, Data is an array of usage models rather than a single model.
/// </summary>
public record GetSingleCategoryByTimeResponse(SingleGroupByTimeUsageModel[] Data);
