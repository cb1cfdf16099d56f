namespace Oblatix.CyveTor.Shared.Teams;

public record Team(int TeamId, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

public record TeamMember(int UserId)
{
    /// <summary>
    /// Set where a member stands for one device of the user only.
    /// </summary>
    public string? EnvironmentId { get; init; }

    /// <summary>
    /// "userId" or "userId;environmentId".
    /// </summary>
    public static TeamMember Parse(string text)
    {
        var parts = text.Split(';', 2);
        return new TeamMember(int.Parse(parts[0])) { EnvironmentId = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null };
    }
}
