namespace Oblatix.CyveTor.Shared.Teams;

public record Team(int TeamId, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

public record TeamMember(int UserId);
