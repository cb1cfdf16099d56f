namespace CyveTor.Server.Plugins.WebSource.DataAccess;

/// <summary>
/// What a web source serves: its groups and the activities in the asked window.
/// </summary>
public record WebSourceData(WebSourceGroup[]? Groups, WebSourceActivity[] Activities);

public record WebSourceGroup(string GroupId, string Name, string? Color);

public record WebSourceActivity(string? GroupId, string? Name, DateTimeOffset StartTime, DateTimeOffset EndTime);
