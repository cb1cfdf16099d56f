/*
 * Adds up hourly category times per category id and builds a result ordered by a given id list.
 * TotalTimeByCategoryId supplies the totals that SumCategoryTimes reads.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public static class UserHourCategoriesTimeEnumerableExtensions {
	/// <summary>
	///     Summarizes UserHourGroupTime of categories and creates a result, while preserving all expected categoryIds (see also
	///     <see cref="CategoryIds.Expected"/>).
	/// </summary>
	public static TResult SumCategoryTimes<TResult>(
		this IEnumerable<UserHourGroupTime<int>> source,
		IReadOnlyCollection<int> categoryIds,
		Func<IEnumerable<TimeSpanSeconds>, TResult> createResult
	) {
		// Grouping yields each key only once, so ToDictionary never meets a duplicate key.
		var totalTimeByCategoryId = source.TotalTimeByCategoryId().ToDictionary(a => a.Item1, a => a.Item2);
		// Results follow the order of categoryIds, and ids missing from the source give zero: ids
		// [3, 7] with only 3 seen for 2h gives [2h, 0].
		return createResult(categoryIds.Select(a => totalTimeByCategoryId.GetValueOrDefault(a, TimeSpanSeconds.Zero)));
	}


	/// <summary>
	/// Deferred LINQ grouping: each distinct GroupId appears once, in first-seen order, paired with
	/// the sum of its TotalTime.
	/// </summary>
	public static IEnumerable<(int, TimeSpanSeconds)> TotalTimeByCategoryId(
		this IEnumerable<UserHourGroupTime<int>> source
	) =>
		from hourGroupTime in source
		group hourGroupTime by hourGroupTime.GroupId
		into categoryGroup
		select (categoryGroup.Key, categoryGroup.Sum(a => a.TotalTime));
}
