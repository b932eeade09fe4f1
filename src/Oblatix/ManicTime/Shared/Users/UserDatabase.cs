/*
 * Implements IUserDatabase over the Users collection, keyed by the user id as text. Queries load
 * every user and filter in memory with UserDatabaseQuery.Matches.
 */
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Users in the Documents table, one row per user id; a new user gets the next id.</summary>
public class UserDatabase(DbConnections connections) : IUserDatabase
{
    private const string Collection = "Users";

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        (await connections.GetAllAsync<ServerUser>(Collection, cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();

    public Task<ServerUser[]> GetAllAsync(CancellationToken cancellationToken) => connections.GetAllAsync<ServerUser>(Collection, cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAllAsync(cancellationToken);

    /// <summary>
    /// Sets IncludeMarkedAsDeleted, so ids of deactivated users still resolve here.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds) with { IncludeMarkedAsDeleted = true }, cancellationToken);

    public Task<ServerUser?> GetByIdOrNullAsync(int userId, CancellationToken cancellationToken) =>
        connections.GetAsync<ServerUser>(Collection, userId.ToString(), cancellationToken);

    public async Task<bool> TryGetByIdAsync(int userId, CancellationToken cancellationToken) =>
        await GetByIdOrNullAsync(userId, cancellationToken).ConfigureAwait(false) != null;

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Id 0 means a new user. The next id is one above the highest stored id, or 1 when the
        // store is empty, because DefaultIfEmpty gives 0. Callers must use the returned record to
        // learn the new id.
        if (user.UserId == 0)
            user = user with { UserId = (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Select(u => u.UserId).DefaultIfEmpty().Max() + 1 };
        await connections.SaveAsync(Collection, user.UserId.ToString(), user, cancellationToken).ConfigureAwait(false);
        return user;
    }

    /// <summary>Sets the first and last name; the name becomes both.</summary>
    public async Task UpdateUserNameAsync(int userId, string? firstName, string? lastName, CancellationToken cancellationToken)
    {
        // A missing user is ignored without error. Names "A" and null give Name "A"; both null
        // give an empty Name.
        if (await GetByIdOrNullAsync(userId, cancellationToken).ConfigureAwait(false) is { } user)
            await SaveAsync(user with { FirstName = firstName, LastName = lastName, Name = $"{firstName} {lastName}".Trim() }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the row itself, unlike ServerUser.Delete, which only sets a flag.
    /// </summary>
    public Task DeleteAsync(int userId, CancellationToken cancellationToken) => connections.DeleteAsync(Collection, userId.ToString(), cancellationToken);
}
