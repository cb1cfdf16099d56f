/*
 * Orders a list of category ids by total recorded time and returns positions into that list, not
 * the ids themselves.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public static class CategoryEnumerableExtensions
{
    public static IEnumerable<int> GetOrderByTotalTimeDescending(
        this IEnumerable<int> categoryIds,
        IEnumerable<UserHourGroupTime<int>> times)
    {
        // Maps each id to its position in the input. A repeated id makes ToDictionary throw.
        var categoryIndexById = categoryIds
            .Select(KeyValuePair.Create)
            .ToDictionary();

        // Orders by highest total first, with ties broken by the lower id.
        IEnumerable<int> idsByTimeDescending = from a in times.TotalTimeByCategoryId()
            orderby a.Item2 descending, a.Item1
            select a.Item1;

        foreach (var id in idsByTimeDescending)
        {
            // Removing marks the id as already emitted. Ids that have time but are absent from the
            // list are skipped.
            if (categoryIndexById.Remove(id, out var index))
            {
                yield return index;
            }
        }

        // Ids with no time follow in ascending id order. Example: ids [5,7,9] with totals 7:100
        // and 5:30 yield 1, 0, 2.
        foreach (var index in from a in categoryIndexById orderby a.Key select a.Value)
        {
            yield return index;
        }
    }
}
