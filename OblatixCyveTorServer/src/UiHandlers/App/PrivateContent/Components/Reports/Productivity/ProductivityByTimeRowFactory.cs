using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;
using Oblatix.CyveTor.Shared.DateTimeCalendar;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;

public static class ProductivityByTimeRowFactory
{
	/// <summary>
	/// Emits one row per date interval, summing productive and unproductive time; other
	/// productivity types are ignored.
	/// </summary>
	public static IEnumerable<ProductivityByTimeRow> CreateProductivityByTimeRows(this IEnumerable<UserHourGroupTime<ProductivityType>> times,
		DateOnly from, DateOnly to, GroupByTime groupByTime, DayOfWeek firstDayOfWeek)
	{
		var dateIntervalEnumerator = Interval.Create(from, to).GetDateIntervals(groupByTime, firstDayOfWeek).GetEnumerator();
		var currentInterval = Interval.Create(DateOnly.MinValue, DateOnly.MinValue);

		var productive = TimeSpanSeconds.Zero;
		var unproductive = TimeSpanSeconds.Zero;
		void AddTimeToCurrentInterval(UserHourGroupTime<ProductivityType> time)
		{
			if (time.GroupId == ProductivityType.Productive)
			{
				productive += time.TotalTime;
			}
			else if (time.GroupId == ProductivityType.Unproductive)
			{
				unproductive += time.TotalTime;
			}
		}

		bool CreateNextInterval()
		{
			if (dateIntervalEnumerator.MoveNext() == false) return false;

			currentInterval = dateIntervalEnumerator.Current;
			productive = TimeSpanSeconds.Zero;
			unproductive = TimeSpanSeconds.Zero;
			return true;
		}

		ProductivityByTimeRow GetProductivityRow()
		{
			return ProductivityByTimeRow.Create(currentInterval.Start, productive, unproductive);
		}

		// An empty from/to range yields no rows, not even an empty one.
		if (!CreateNextInterval()) yield break;

		foreach (var time in times.OrderBy(x => x.Date))
		{
			// Times are sorted by date so an interval closes once a later date appears; a gap
			// spanning intervals closes each of them in turn.
			while (time.Date > currentInterval.End)
			{
				yield return GetProductivityRow();
				if (!CreateNextInterval())
				{
					// Times past the last interval are dropped.
					yield break;
				}
			}
			AddTimeToCurrentInterval(time);
		}

		// Always emits the final open interval, even when no times reached it, and an empty row
		// for each interval after it.
		yield return GetProductivityRow();
		while (CreateNextInterval())
		{
			yield return GetProductivityRow();
		}
	}
}
