/*
 * Folds hourly productivity groups into two running totals, productive and unproductive, and hands
 * both to a factory the caller supplies.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public static class UserHourProductivityTimeEnumerableExtensions {
	/// <summary>
	///     Summarizes UserHourGroupTime of ProductivityTypes and creates a result from productive and unproductive time.
	/// </summary>
	public static TResult SumProductivityTimes<TResult>(
		this IEnumerable<UserHourGroupTime<ProductivityType>> source,
		Func<TimeSpanSeconds, TimeSpanSeconds, TResult> createResult
	) {
		var (productiveTime, unproductiveTime) = (TimeSpanSeconds.Zero, TimeSpanSeconds.Zero);
		// Groups of any other type, such as Ignore, match no case and are not counted.
		foreach (var group in source)
			switch (group.GroupId) {
				case ProductivityType.Productive:
					productiveTime += group.TotalTime;
					break;
				case ProductivityType.Unproductive:
					unproductiveTime += group.TotalTime;
					break;
			}

		// An empty source gives two zero totals. For example, Productive 30m, Unproductive 10m and
		// Productive 15m yield (45m, 10m).
		return createResult(productiveTime, unproductiveTime);
	}
}
