namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

/// <param name="AssigneeType">"global" or "user", and if new values are added "group"</param>
/// <param name="AssigneeId">If <paramref name="AssigneeType"/> is "user", this is the user ID</param>
/// <param name="GroupType">"application", "alias", or "title"</param>
/// <param name="GroupKey">The key of the group which this applies to</param>
/// <param name="ProductivityType">"Unproductive", "Ignore", "Productive" or null</param>
/// <param name="CategoryId">The category this assignment points to (overrides automatic category)</param>
/// <param name="AutomaticProductivityType">"Unproductive", "Ignore" or "Productive"</param>
/// <param name="AutomaticCategoryId">The category which was created automatically to get around limitation of category often being dependent on productivity</param>
public record AssignmentSettings(
    string AssigneeType,
    int? AssigneeId,
    string GroupType,
    string GroupKey,
    string? ProductivityType,
    int? CategoryId,
    string? AutomaticProductivityType,
    int? AutomaticCategoryId);
