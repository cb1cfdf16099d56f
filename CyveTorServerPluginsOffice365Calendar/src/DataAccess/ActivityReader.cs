/*
 * Turns Office 365 calendar items into timeline activities for a requested local time range. It
 * fetches the items and the mailbox time zone through DataProvider. CalendarItemService then clips
 * each item's times to the range, and every activity is labelled under one group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using CyveTor.Office365Calendar;
using CyveTor.Office365Calendar.Models;

namespace CyveTor.Server.Plugins.Office365Calendar.DataAccess
{
    public class ActivityReader : IExternalSourceActivityReader
    {
        private readonly DataProvider _dataProvider;
        
        public ActivityReader(DataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public async Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime, CancellationToken cancellationToken)
        {
            // The fetch window is one day wider on each side than requested. GetTimes then
            // receives the original bounds, and items for which it returns null are skipped.
            var items = await _dataProvider.GetCalendarItems(fromLocalTime.AddDays(-1), toLocalTime.AddDays(1)).ConfigureAwait(false);
            if (items == null)
            {
                return Array.Empty<ExternalSourceActivity>();
            }
            
            var timeZoneSetting = await _dataProvider.GetCalendarTimeZoneSetting().ConfigureAwait(false);
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneSetting.TimeZone);
            
            // A new group id is generated on every call, with a fixed color built from RGB 249,
            // 186, 137.
            var group = new ExternalSourceGroup(Guid.NewGuid().ToString(), "Office 365 Calendar", 
                ColorHelper.ToRgbString(ColorHelper.RgbValuesToColor(249, 186, 137)));
            
            IEnumerable<ExternalSourceActivity> GetActivities()
            {
                foreach (var item in items)
                {
                    var startEnd = CalendarItemService.GetTimes(item, timeZone, fromLocalTime, toLocalTime);
                    if (startEnd == null)
                    {
                        continue;
                    }

                    // The title appends the location and categories when present. For example,
                    // subject Standup with location Room 4 and categories A and B gives "Standup
                    // (Room 4) [A, B]".
                    yield return new ExternalSourceActivity(
                        item.Id,
                        group,
                        item.Subject + (!string.IsNullOrEmpty(item.Location?.DisplayName) ? $" ({item.Location.DisplayName})" : "") +
                        ((item.Categories != null && item.Categories.Count > 0) ? $" [{string.Join(", ", item.Categories)}]" : ""),
                        null,
                        startEnd.StartTime,
                        startEnd.EndTime
                    );
                }
            }

            // The local iterator runs lazily; ToArray forces every item through it before the
            // method returns.
            return GetActivities().ToArray();
        }
    }
}
