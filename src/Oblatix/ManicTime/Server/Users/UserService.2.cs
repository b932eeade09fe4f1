using System.Security.Cryptography;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Extensions;
using Oblatix.ManicTime.Server.Presence;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LifetimeDashboard;
using Oblatix.ManicTime.Server.Reporting;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Mail;
using Oblatix.ManicTime.Shared.Models.Modifications;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.ModifiedLogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ResetPasswordHardAsync(
        ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction =  _connections.BeginDbTransaction();

        var user = await _serverUserRepository.GetBy(manicTimeUser, cancellationToken);
        // The user is loaded and changed inside the transaction, so the update and the commit
        // cover the same row state.
        ServerUserManager.ResetPasswordHard(user, manicTimeUser);
        await _serverUserRepository.UpdateAsync(user, cancellationToken);
        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);

        return user;
    }

    public async Task ChangeUserEmailAsync(int userId, string? email, CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction = _connections.BeginDbTransaction();

        var user = await _serverUserRepository.GetBy(userId, cancellationToken);
        // A null email is passed through as given; what null means is left to ServerUserManager.
        ServerUserManager.ChangeUserEmail(user, email);
        await _serverUserRepository.UpdateAsync(user, cancellationToken);
        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);
    }

    /// <summary>
    /// Removes all expired password reset records.
    /// </summary> 
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction = _connections.BeginDbTransaction();

        // The expiry test is applied by the repository in a single call. An empty table commits
        // with no effect.
        await _serverUserRepository.RemoveAllExpiredPasswordResetsAsync(cancellationToken);
        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);
    }


    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction = _connections.BeginDbTransaction();

        var user = await _serverUserRepository.GetBy(userId, cancellationToken);
        // A null mailError is passed through unchanged; clearing versus keeping is decided by
        // SetSendMailError.
        ServerUserManager.SetSendMailError(user, mailError);
        await _serverUserRepository.UpdateAsync(user, cancellationToken);
        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);
    }

    /// <summary>
    /// This path depends on the Windows directory APIs, so callers must guard it by platform.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(
        ServerUser user,
        CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction = _connections.BeginDbTransaction();

        // If the directory lookup returns null, or no display name, the stored display name is
        // kept rather than cleared. The row is still written back.
        user.DisplayName = WindowsUser.GetInfoFromActiveDirectory(user.Username)?.DisplayName ?? user.DisplayName;

        await _serverUserRepository.UpdateAsync(user, cancellationToken);
        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        // Captions on timelines, windows activity, active tags and secondary rules are overwritten
        // with the user's current name. Those records then still read sensibly once the user's
        // timelines and settings are deleted below.
        await _timelineRepository.UpdateTimelineUserCaption(user.UserId, user.DisplayOrUserName, cancellationToken);
        await _windowsActivityRepository.UpdateWindowsActivityUserCaption(user.UserId, user.DisplayOrUserName, cancellationToken);
        await _serverActiveTagRepository.UpdateServerActiveTagUserCaption(user.UserId, user.DisplayOrUserName, cancellationToken);
        await _secondaryRuleRepository.UpdateSecondaryRuleUserCaption(user.UserId, user.DisplayOrUserName, cancellationToken);
        // Timelines are removed only after the captions above are set. The caption updates never
        // wait on the deletes.
        await DeleteUserTimelinesAsync(user.UserId, cancellationToken);
        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction = _connections.BeginDbTransaction();

        var workTimeSettings = await _serverSettings.GetAsync<CustomWorkTimeSettings[]>(cancellationToken);
        // Delete all items owned by this user
        var newUser = Array.FindAll(workTimeSettings, a => a.OwnerId !=  userId);
        await _serverSettings.SaveAsync(newUser, cancellationToken);
        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction = _connections.BeginDbTransaction();

        // Every timeline is loaded and filtered in memory by owner, so the cost grows with the
        // total timeline count, not this user's.
        var serverTimelines = await _timelineRepository.GetAllAsync(null, cancellationToken);
        // Where is deferred and evaluated during the loop while deletes run. The source list is
        // already materialised, so deleting does not change what is enumerated.
        var userTimelines = serverTimelines.Where(a => a.OwnerId == userId);

        foreach(var timeline in userTimelines)
            await _timelineRepository.DeleteTimeline(timeline.TimelineId, cancellationToken);

        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);
    }
       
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
        // Only builds the value object; nothing is stored or validated against the database.
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        using var transaction = _connections.BeginDbTransaction();

        var users = await _serverUserRepository.GetAllAsync(cancellationToken);
        // Deactivating is refused while fewer than two users are non-deleted, so the last active
        // user can never remove itself. With two active users, one may be deactivated; with one,
        // this throws before anything changes. The count includes the user being deactivated.
        if (users.Count(a => !a.Deleted) < 2)
            throw new LastActiveUserException("Instance requires at least one active user to be present.");

        // Single throws if the user id is absent or repeated in the loaded list, which aborts
        // before any change is written.
        var user = users.Single(a => a.UserId == serverUser.UserId);
        ServerUserManager.Deactivate(user);
        // References are rewritten before the user row is saved. Each helper opens its own
        // connection and transaction while this outer transaction is still open.
        await RemoveAllUserReferencesAsync(user, cancellationToken);
        await _serverUserRepository.UpdateAsync(user, cancellationToken);
        await _connections.CommitAndDisposeAsync(transaction, cancellationToken);

        return user;
    }

    /// <summary>
    /// The server license has limits for maximum users. This method helps detecting if we can create more users.
    /// </summary>
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);

        // The connection opened here is held only for the duration of the licence count check.
        return await _userCreator.IsCountBelowLicenseLimitAsync(cancellationToken);
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        
        // The builder receives the full user set, so allowed operations for one user may depend on
        // the others in the same call.
        var usersOperatinBuilder = new UsersAllowedOperationsBuilder(currentUserId, users);

        // ToDictionary throws if the same UserId appears twice in the input.
        return users.ToDictionary(a => a.UserId, a => usersOperatinBuilder.GetAllowedOperations(a));
    }

    /// <summary>
    /// Validates whether a specified user has the allowance for performing the specified operation.
    /// </summary>
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        using var connection = await _connections.OpenDbConnectionIfClosedAsync(cancellationToken);
        // Unlike GetAllowedOperationsAsync, no user list is passed. Any operation rule that
        // depends on other users sees no set here.
        var usersOperatinBuilder = new UsersAllowedOperationsBuilder(currentUserId);

        return usersOperatinBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }
    
}
