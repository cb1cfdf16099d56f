/*
 * Flat shape of one assignment: its assignee, the group it matches, and the set and automatic
 * productivity and category values.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;

public record ProductivityAssignmentDocument(
    string AssigneeType,
    int? AssigneeId,
    string GroupType,
    string GroupKey,
    string ProductivityType,
    int? CategoryId,
    string AutomaticProductivityType,
    int? AutomaticCategoryId
);
