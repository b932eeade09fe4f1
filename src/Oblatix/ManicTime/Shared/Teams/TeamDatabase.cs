/*
 * Keeps each team, with its member list, as one document keyed by the team id. Removing a member
 * loads every team and re-saves only the teams whose list changed.
 */
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int Id, int MemberUserId, string? Name)
{
    public int UserId => MemberUserId;
}

public record Team(int Id, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Returns a copy without that user's entries. The stored team changes only when the caller
    /// saves the copy.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.MemberUserId != userId).ToArray() };
}

/// <summary>Teams with their members, one row per team.</summary>
public class TeamDatabase(DbConnections connections)
{
    private const string Collection = "Teams";

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => connections.GetAllAsync<Team>(Collection, cancellationToken);

    public async Task<TeamMember[]> GetAllTeamUsers(CancellationToken cancellationToken) =>
        (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SelectMany(t => t.Members).ToArray();

    /// <summary>
    /// True when a row exists for the id; the loaded team itself is discarded.
    /// </summary>
    public async Task<bool> TryGetByIdAsync(int teamId, CancellationToken cancellationToken) =>
        await connections.GetAsync<Team>(Collection, teamId.ToString(), cancellationToken).ConfigureAwait(false) != null;

    public Task SaveAsync(Team team, CancellationToken cancellationToken) => connections.SaveAsync(Collection, team.Id.ToString(), team, cancellationToken);

    public async Task DeleteTeamMemberAsync(int teamMemberId, CancellationToken cancellationToken)
    {
        // Scans every team because members are stored inside teams. A member id found in several
        // teams is removed from each, and teams without it are not rewritten.
        foreach (var team in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.Members.Any(m => m.Id == teamMemberId)))
            await SaveAsync(team with { Members = team.Members.Where(m => m.Id != teamMemberId).ToArray() }, cancellationToken).ConfigureAwait(false);
    }
}
