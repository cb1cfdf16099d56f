/*
 * Bundles the date range, timeline filter, weekdays and hour interval that select which tracked
 * time gets grouped.
 */
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public record UserHourGroupTimeQuery(
    DateOnly From,
    DateOnly To,
    Func<Timeline, bool> TimelineFilter,
    IReadOnlySet<DayOfWeek> DaysOfWeek,
    TimeOnlyHoursInterval HoursOfDay);
