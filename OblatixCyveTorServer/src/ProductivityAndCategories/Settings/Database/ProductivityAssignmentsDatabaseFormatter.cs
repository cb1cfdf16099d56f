namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;

public static class ProductivityAssignmentsDatabaseFormatter
{
    /// <summary>
    /// A missing assignee is stored with both its type and its id set to null.
    /// </summary>
    public static ProductivityAssignmentDocument ToDocument(Assignment assignment)
    {
        return new ProductivityAssignmentDocument(
            FormatAssigneeType(assignment.Key.Assignee?.Type),
            assignment.Key.Assignee?.Id,
            FormatGroupType(assignment.Key.Group.GroupType),
            assignment.Key.Group.GroupKey,
            ProductivitySettingsFormatter.FormatProductivityType(assignment.Value.ManualProductivityType),
            assignment.Value.ManualCategoryId,
            ProductivitySettingsFormatter.FormatProductivityType(assignment.Value.AutomaticProductivityType),
            assignment.Value.AutomaticCategoryId);
    }

    public static Assignment ParseAssignmentFromDocument(ProductivityAssignmentDocument document)
    {
        return new Assignment(
            new AssignmentKey(
                ParseAssignee(document.AssigneeType, document.AssigneeId),
                new AssignmentGroup(ParseGroupType(document.GroupType), document.GroupKey)),
            new AssignmentValue(
                ProductivitySettingsFormatter.ParseProductivityType(document.ProductivityType, includeIgnores: true),
                document.CategoryId,
                ProductivitySettingsFormatter.ParseProductivityType(document.AutomaticProductivityType,
                    includeIgnores: true), document.AutomaticCategoryId));
    }

    /// <summary>
    /// Only Application and WebSite are supported; any other group type cannot be stored.
    /// </summary>
    private static string FormatGroupType(this AssignmentGroupType groupType)
    {
        return groupType switch
        {
            AssignmentGroupType.Application => nameof(AssignmentGroupType.Application),
            AssignmentGroupType.WebSite => nameof(AssignmentGroupType.WebSite),
            _ => throw new ArgumentOutOfRangeException(nameof(groupType), groupType, null)
        };
    }

    private static AssignmentGroupType ParseGroupType(this string groupType)
    {
        return groupType switch
        {
            nameof(AssignmentGroupType.Application) => AssignmentGroupType.Application,
            nameof(AssignmentGroupType.WebSite) => AssignmentGroupType.WebSite,
            _ => throw new ArgumentOutOfRangeException(nameof(groupType), groupType, null)
        };
    }

    /// <summary>
    /// Null passes through, so a document without an assignee keeps a null type.
    /// </summary>
    private static string? FormatAssigneeType(AssigneeType? assigneeType)
    {
        return assigneeType switch
        {
            null => null,
            AssigneeType.User => nameof(AssigneeType.User),
            AssigneeType.Team => nameof(AssigneeType.Team),
            _ => throw new ArgumentOutOfRangeException(nameof(assigneeType), assigneeType, null)
        };
    }

    private static AssigneeType? ParseAssigneeType(string? assigneeType)
    {
        return assigneeType switch
        {
            null => null,
            nameof(AssigneeType.User) => AssigneeType.User,
            nameof(AssigneeType.Team) => AssigneeType.Team,
            _ => throw new ArgumentOutOfRangeException(nameof(assigneeType), assigneeType, null)
        };
    }

    /// <summary>
    /// An assignee is rebuilt only when both the type and the id are present, so "User" with a null
    /// id gives no assignee. The type string is still parsed first, so an unknown name throws even
    /// when the id is null.
    /// </summary>
    private static Assignee? ParseAssignee(string? assigneeType, int? assigneeId)
    {
        var assigneeTypeValue = ParseAssigneeType(assigneeType);
        if (assigneeTypeValue != null && assigneeId != null)
        {
            return new Assignee(assigneeTypeValue.Value, assigneeId.Value);
        }

        return null;
    }
}
