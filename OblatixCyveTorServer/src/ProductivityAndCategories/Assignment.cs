using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.TranslationServices;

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
    Distracting = Unproductive,
}

public record Category(int Id, string Name, string Color, bool IsDefault);

public static class CategoryIds
{
    /// <summary>
    /// The category of groups left out of the categories report.
    /// </summary>
    public const int Ignore = 0;
}

/// <summary>
/// A top group with neither a productivity type nor a category for everyone.
/// </summary>
public record UnassignedGroup(string GroupKey, ReportGroupType GroupType, int CommonGroupId);

public record AssigneeTypeName(AssigneeType Type, string Name);

public static class AssigneeTypeNames
{
    public static IEnumerable<AssigneeTypeName> Get(ITranslation translation) =>
    [
        new(AssigneeType.Team, translation.Translate("administration.teams.team")),
        new(AssigneeType.User, translation.Translate("administration.users.user")),
    ];
}

public static class AssignmentGroupTypeExtensions
{
    public static ReportGroupType ToReportGroupType(this AssignmentGroupType groupType) =>
        groupType == AssignmentGroupType.Application ? ReportGroupType.Application : ReportGroupType.WebSite;
}
