/*
 * Builds hourly chart data for productivity reports. Time rows are summed per productivity type
 * and hour. Each productive or distracting type name then becomes one series, ordered by the
 * day-start shift's hours.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record ProductivityByHourModel(int[] DisplayHours, ProductivityByHourChartModel[] ChartData)
{
	public static ProductivityByHourModel Create(IEnumerable<ProductivityTypeName> productivityTypeNames,
		UserHourGroupTime<ProductivityType>[] times, DayStartShift dayStartShift)
	{
		// Repeated rows for the same type and hour are added together.
		var totalTimesByProductivityAndHour = times.GroupBy(a => a.GroupId)
			.ToDictionary(a => a.Key,
				a => a.GroupBy(d => d.Hour).ToDictionary(e => e.Key, f => f.Sum(c => c.TotalTime)));

		// Labels are 24 consecutive values from the shift, so a shift of 4 gives 4 to 27.
		var displayHours = Enumerable.Range(0, 24).Select(a => dayStartShift.Hours + a).ToArray();
		// Distracting totals are negated so they chart below zero. Hours without data become 0. A
		// type with no rows gets an empty array.
		var chartModels = productivityTypeNames
			.Where(a => a.ProductivityType is ProductivityType.Productive or ProductivityType.Distracting)
			.Select(a =>
				new ProductivityByHourChartModel(
					a.Name, totalTimesByProductivityAndHour.TryGetValue(a.ProductivityType, out var hours)
						? dayStartShift.GetHours().Select(c => c.Hour).Select(c => hours.TryGetValue(new TimeOnlyHours(c), out var d)
							? a.ProductivityType == ProductivityType.Productive ? d.TotalHours : -d.TotalHours
							: 0d).Select(e => (decimal)e).ToArray()
						: Array.Empty<decimal>()))
			.ToArray();
		return new ProductivityByHourModel(displayHours, chartModels);
	}
}
