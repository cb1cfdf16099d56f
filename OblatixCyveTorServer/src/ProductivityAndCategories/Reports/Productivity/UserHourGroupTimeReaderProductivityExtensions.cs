/*
 * Streams hourly user time grouped by productivity type through the reader's generic GetAsync and
 * yields back each item.
 */
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public static class UserHourGroupTimeReaderProductivityExtensions {
	public static async IAsyncEnumerable<UserHourGroupTime<ProductivityType>> GetProductivityAsync(
		this UserHourGroupTimeReader reader, UserHourGroupTimeQuery query,
		[EnumeratorCancellation] CancellationToken cancellationToken = default
	) {
		// ProductivityType is the grouping key and ProductivityType.Ignore is passed through.
		// ConfigureAwait(false) avoids resuming on the caller's context.
		await foreach (var item in reader.GetAsync(query, a => a.ProductivityType, ProductivityType.Ignore, cancellationToken)
			               .ConfigureAwait(false))
			yield return item;
	}
}
