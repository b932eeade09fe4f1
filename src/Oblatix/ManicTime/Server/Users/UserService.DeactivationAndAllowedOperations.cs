/*
 * Creates user sources, deactivates users, checks license headroom for new users and works out
 * which user operations are allowed. Each async method first calls OpenDbConnectionIfClosedAsync
 * and holds the result in a using block. Deactivation loads every user, refuses when fewer than
 * two are not deleted, then deactivates the target, removes its references and saves within one
 * transaction. Operation checks delegate to UsersAllowedOperationsBuilder, which is keyed by the
 * current user's id.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public IUserSource CreateUserSource(
        string username,
        string? displayName = null,
        string? password = null,
        string? token = null,
        string? cookieSecret = null,
        string? lockSecret = null,
        string? passwordResetSecret = null
    )
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction = _connections.BeginDbTransaction();

        var users = await _userDatabase.GetAllAsync(cancellationToken);
        // Counts every non-deleted user, not just the target. With exactly one, the count is 1 and
        // the call throws before anything changes, so the last active user is never deactivated.
        if (users.Count(a => !a.Deleted) < 2)
            throw new LastActiveUserException("Instance requires at least one active user to be present.");

        // Single throws if no user, or more than one user, has this id.
        var user = users.Single(a => a.UserId == serverUser.UserId);
        user = user.Deactivate();
        // References are removed before the deactivated user is saved, inside the same
        // transaction. An exception before the commit below leaves all of it uncommitted.
        await RemoveAllUserReferencesAsync(user, cancellationToken);
        await _userDatabase.SaveAsync(user, cancellationToken);
        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);

        return user;
    }

    /// <summary>
    /// The server license has limits for maximum users. This method helps detecting if we can create more users.
    /// </summary>
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);

        // The connection opened above stays open while the helper runs.
        return await IsEnoughSpaceToAddNewUserAsync(cancellationToken);
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        
        // This builder gets the whole user list as well as the current user id.
        var usersOperationsBuilder = new UsersAllowedOperationsBuilder(currentUserId, users);

        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, a => usersOperationsBuilder.GetAllowedOperations(a));
    }

    /// <summary>
    /// Validates whether a specified user has the allowance for performing the specified operation.
    /// </summary>
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        // Unlike the batch method, this builder is given only the current user id.
        var usersOperationsBuilder = new UsersAllowedOperationsBuilder(currentUserId);

        return usersOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }
    
}
