/*
 * One row of time totals per user, date, hour and value-typed group key.
 */
using Oblatix.CyveTor.Shared.Time;
using System;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public record UserHourGroupTime<T>(
    int UserId,
    DateOnly Date,
    TimeOnlyHours Hour,
    T GroupId,
    TimeSpanSeconds TotalTime) where T : struct;
