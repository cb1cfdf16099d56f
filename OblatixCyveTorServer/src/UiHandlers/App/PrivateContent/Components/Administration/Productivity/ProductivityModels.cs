namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

/// <summary>
/// Ignore is the first member, so it is the default value.
/// </summary>
public enum ProductivityTypeModel
{
    Ignore,
    Productive,
    Unproductive,
}

public enum AssigneeTypeModel
{
    User,
    Team,
}
