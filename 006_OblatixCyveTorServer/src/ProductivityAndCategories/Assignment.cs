namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

/// <summary>
/// A productivity type and category given to an application or website, for everyone (no
/// assignee), a team or a user.
/// </summary>
public record Assignment(AssignmentKey Key, AssignmentValue Value);

public record AssignmentKey(Assignee? Assignee, AssignmentGroup Group);

public record AssignmentGroup(AssignmentGroupType GroupType, string GroupKey);

public record Assignee(AssigneeType Type, int Id);

public enum AssigneeType
{
    User,
    Team,
}

public enum AssignmentGroupType
{
    Application,
    WebSite,
}

public enum ProductivityType
{
    Productive,
    Unproductive,
    Ignore,
}

public record Category(int Id, string Name, string Color, bool IsDefault);

public static class CategoryIds
{
    /// <summary>
    /// The category of groups left out of the categories report.
    /// </summary>
    public const int Ignore = 0;
}
