/*
 * Streams hourly user time grouped by category id by calling the reader's generic GetAsync and
 * yielding back each item it produces.
 */
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;

public static class UserHourGroupTimeReaderCategoriesExtensions {
	public static async IAsyncEnumerable<UserHourGroupTime<int>> GetCategoriesAsync(
		this UserHourGroupTimeReader reader, UserHourGroupTimeQuery query,
		[EnumeratorCancellation] CancellationToken cancellationToken = default
	) {
		// CategoryId is the grouping key, and CategoryIds.Ignore and the token go through
		// unchanged. ConfigureAwait(false) stops each await from resuming on the caller's context.
		await foreach (var item in reader.GetAsync(query, a => a.CategoryId, CategoryIds.Ignore, cancellationToken)
			               .ConfigureAwait(false))
			yield return item;
	}
}
