/*
 * Holds a stored set of assignments with its owner, category, update time and timestamp. CreateNew
 * builds one with no owner or timestamp.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;

public record DatabaseProductivityAssignments(
    int? OwnerId,
    int? CategoryId,
    Assignment[] Assignments,
    DateTime UpdatedUtcTime,
    RandomSequence? Timestamp)
{
    /// <summary>
    /// The update time is taken from Clock at the moment of the call.
    /// </summary>
    public static DatabaseProductivityAssignments CreateNew(int? categoryId, Assignment[] assignments)
    {
        return new DatabaseProductivityAssignments(
            null, categoryId, assignments, UpdatedUtcTime: Clock.DateTimeUtcNow(), null);
    }
}
