using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// The teams, one document each.
/// </summary>
public class TeamDatabase(SqlCoreDocumentDatabase database) : DocumentStore<Team>(database, "Team", t => t.TeamId)
{
    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default) => GetAsync(DocumentQuery.All, cancellationToken);

    public async Task<Team?> GetAsync(int teamId, CancellationToken cancellationToken = default) =>
        (await GetAsync(DocumentQuery.All.WithIds(teamId.ToString()), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    /// <summary>
    /// Stores the team; a team with id 0 is created and given the next free id.
    /// </summary>
    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default) =>
        SaveAsync(team, id => team with { TeamId = id }, cancellationToken);
}
