/*
 * Builds the start/end report from per-group, per-date day work summaries. CreateFromResult calls
 * GetItems, which turns each group into one item. Each item gets averaged start, end, active, away
 * and duration values. Where a user id can be read from the group id, it also gets expected
 * duration, required presence, and early-leave and late counts. CreateHeader then averages the
 * items that have data and, when presence is enabled, totals those counts. The day start shift
 * goes into every averaging and time conversion, so all times are measured the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd
{
    public class StartEnd
    {
        public required StartEndHeader Header { get; set; }

        /// <summary>
        /// One item per key of the grouped summaries dictionary, in that dictionary's enumeration
        /// order.
        /// </summary>
        public required StartEndItem[] Items { get; set; }

        #region Private methods

        /// <summary>
        /// Returns a lazy sequence, so each group is only processed when the result is enumerated.
        /// </summary>
        private static IEnumerable<StartEndItem> GetItems(DayStartShift dayStartShift,
            int? requiredPresenceFrom, int? requiredPresenceTo, int? expectedUserWorkHours, int groupBy,
            Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
            Dictionary<int, int> expectedUserWorkHoursByUser,
            Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
        {
            return groupedDayWorkSummaries.Select(g =>
            {
                // Flattens all dates of the group into one list and keeps only summaries with
                // positive active time, so idle days never enter the averages below.
                var activeDays = g.Value.SelectMany(day => day.Value)
                    .Where(summary => summary.ActiveTime > TimeSpanSeconds.Zero).ToArray();

                // DataExists is true exactly when the averages below are non-null, and
                // CreateHeader relies on that.
                StartEndItem dto = new() {GroupId = g.Key.GroupId, GroupName = g.Key.Name, DataExists = activeDays.Any()};

                dto.AverageStartTime = !activeDays.Any()
                    ? null
                    : activeDays.AverageStartTime(t => t.DayInterval.Start, dayStartShift).ToTimeSpanSeconds()
                    .StartTimeSpanToSecondsWithDayStartShift(dayStartShift);

                dto.AverageEndTime = !activeDays.Any()
                    ? null
                    : activeDays.AverageEndTime(t => t.DayInterval.End, dayStartShift).ToTimeSpanSeconds()
                    .EndTimeSpanToSecondsWithDayStartShift(dayStartShift);

                // The sum is cast to int before dividing, so the division truncates; for example,
                // 7201 seconds over 2 active days gives 3600.
                dto.AverageActiveTime = !activeDays.Any() ? null : (int) activeDays.Sum(x => x.ActiveTime) / activeDays.Length;
                dto.AverageAwayTime = !activeDays.Any() ? null : (int) activeDays.Sum(x => x.AwayTime) / activeDays.Length;
                // Duration is the mean of each active day's start-to-end span, truncated to int.
                dto.Duration = !activeDays.Any() ? null : (int?) activeDays.Average(x => RangeService.GetDuration(
                    x.DayInterval.Start.ToTimeSpanSeconds(), x.DayInterval.End.ToTimeSpanSeconds()));

                // Only grouping by user or by device yields a user, so expected duration and required presence
                // stay null for other groupings.
                var userId = GetUserIdFromGroupId(dto.GroupId, groupBy);

                // A per-user expected duration takes precedence; if the helper returns null, the
                // global expectedUserWorkHours is used.
                dto.ExpectedDuration = userId.HasValue
                    ? CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userId.Value, expectedUserWorkHoursByUser) ??
                      expectedUserWorkHours
                    : null;

                var requiredFromTo = userId.HasValue
                    ? CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userId.Value, requiredPresenceFrom,
                        requiredPresenceTo, expectedPresenceByUser)
                    : new Tuple<int?, int?>(null, null);

                // Early-leave and late counts are computed only when both bounds are known. They
                // cover weekday active days only and stay null when there are none.
                if (requiredFromTo.Item1 != null && requiredFromTo.Item2 != null)
                {
                    var countable = activeDays.Where(x => !x.IsWeekend).ToArray();
                    dto.ExpectedStartTime = requiredFromTo.Item1;
                    dto.ExpectedEndTime = requiredFromTo.Item2;
                    // A day counts as early leave only when its shifted end is strictly before the
                    // required end; for example, an end of 61200 against a required 61200 is not
                    // counted.
                    dto.DaysEarlyLeave = !countable.Any() ? null : countable.Count(x =>
                        x.DayInterval.End.ToTimeSpanSeconds().EndTimeSpanToSecondsWithDayStartShift(dayStartShift) <
                        requiredFromTo.Item2);
                    // Likewise, a day is late only when its shifted start is strictly after the
                    // required start.
                    dto.DaysLateForWork = !countable.Any() ? null : countable.Count(x =>
                        x.DayInterval.Start.ToTimeSpanSeconds().StartTimeSpanToSecondsWithDayStartShift(dayStartShift) >
                        requiredFromTo.Item1);
                }

                return dto;
            });
        }

        /// <summary>
        /// Throws FormatException if the id is not numeric when grouped by user, or its first
        /// ';'-separated part is not numeric when grouped by device.
        /// </summary>
        private static int? GetUserIdFromGroupId(string groupId, int groupBy)
        {
            // A null group id yields no user instead of a parse error.
            if (groupId == null)
            {
                return null;
            }

            switch (groupBy)
            {
                case (int)GroupByUnit.User:
                    return int.Parse(groupId);
                case (int)GroupByUnit.Device:
                    // The user id is the first ';'-separated part; for example, "42;x" gives 42.
                    return int.Parse(groupId.Split(';')[0]);
                default:
                    return null;
            }
        }

        #endregion

        public static StartEnd CreateFromResult(DayStartShift dayStartShift, int? requiredPresenceFrom,
            int? requiredPresenceTo, int? expectedUserWorkHours,
            int groupBy, Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
            Dictionary<int, int> expectedDurationByUser,
            Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
        {
            // Materialized once because GetItems is lazy and CreateHeader enumerates the items
            // several times.
            var items = GetItems(dayStartShift,
                requiredPresenceFrom, requiredPresenceTo,
                expectedUserWorkHours, groupBy, expectedPresenceByUser, expectedDurationByUser, groupedDayWorkSummaries)
                .ToArray();

            // Presence totals are shown only when both global bounds are set and groupBy is not Team.
            var presenceEnabled = requiredPresenceFrom != null && requiredPresenceTo != null && groupBy != (int)GroupByUnit.Team;

            var header = CreateHeader(items, presenceEnabled);

            return new StartEnd {Items = items, Header = header};
        }

        private static StartEndHeader CreateHeader(StartEndItem[] items, bool presenceEnabled)
        {
            if (items == null || items.Length == 0)
            {
                return new StartEndHeader();
            }

            // Only items with data are averaged, because their averages and Duration are always
            // set, which is why Value is read without a null check.
            var onlyData = items.Where(i => i.DataExists).ToArray();
            if (onlyData.Length == 0)
            {
                return new StartEndHeader();
            }

            // These are unweighted means of per-group averages, so a group with one active day
            // weighs as much as one with twenty.
            StartEndHeader dto = new()
            {
                AverageStartTime = (int) onlyData.Average(p => p.AverageStartTime!.Value),
                AverageEndTime = (int) onlyData.Average(s => s.AverageEndTime!.Value),
                AverageStartTimeOk = true,
                AverageEndTimeOk = true,
                AverageDuration = (int) onlyData.Average(u => u.Duration!.Value),
                AverageDurationOk = true
            };

            if (!presenceEnabled)
            {
                return dto;
            }

            dto.RequiredPresenceEnabled = true;

            // Summing nullable ints skips nulls and gives 0 when all are null, so groups without
            // presence counts add nothing.
            dto.TotalEarlyLeave = items.Sum(y => y.DaysEarlyLeave);
            dto.TotalLateForWork = items.Sum(x => x.DaysLateForWork);
            // The Ok flags hold only when no early leave or lateness was counted across all
            // groups.
            dto.TotalEarlyLeaveOk = dto.TotalEarlyLeave == 0;
            dto.TotalLateForWorkOk = dto.TotalLateForWork == 0;

            return dto;
        }
    }
}
