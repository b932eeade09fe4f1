/*
 * Manages server users: it removes a user's data across many stores, drops team memberships and
 * tag access rights that point at missing users or teams, syncs names from Active Directory,
 * settles duplicate usernames, and resolves users with a computed free-version expiration.
 * GetOrCreateUsersAsync drives the main flow. Under a temporary admin access scope and the shared
 * lock, it first runs the reference cleanup and the duplicate-name pass. It then resolves each
 * user source concurrently through GetOrCreateUserAsync and stamps each result through
 * UpdateUserFreeVersionExpiration. The Windows-only methods impersonate the server before querying
 * the Windows user finder, and they log failures instead of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly LicenseReader _licenseReader;
        private readonly DbConnections _connections;
        /// <summary>
        /// Created with reader-writer mode and shared by every call on this instance.
        /// GetOrCreateUsersAsync holds it only around the cleanup and renaming pass.
        /// </summary>
        private readonly AsyncLockWithKey _getOrCreateUserLock = new(useReaderWriterLock: true);

        public bool CanEditUsers => true;

        public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase
        )
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            // These two services come from the service provider rather than from constructor
            // parameters. GetRequiredService throws when a service is not registered, so
            // construction fails at once instead of at first use.
            _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
            _connections = serviceProvider.GetRequiredService<DbConnections>();
        }

        /// <summary>
        /// Deletes all data related to the user.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            // The user is loaded before anything is deleted because the tag combination lists
            // below are removed by user name, not by id. If the user no longer exists, only that
            // name-keyed step is skipped and every id-keyed deletion still runs.
            var user = await _userDatabase.GetByIdOrNullAsync(userId, cancellationToken)
               .ConfigureAndResultAwait();
            await _serverRoleDatabase.RemoveUserFromRoleAsync(userId, cancellationToken)
                .ConfigureAndResultAwait();
            // These three cleanups are synchronous calls that sit between the awaited database
            // deletions.
            _leaveService.DeleteDataForUser(userId);
            _timelineService.ClearTimelinesForUser(userId);
            _screenshotsDiagnosticsService.DeleteScreenshotsDirectoryForUser(userId);
            await TagAssignmentCacheDatabase.DeleteTagAssignmentForUserAsync(cancellationToken, userId)
                .ConfigureAndResultAwait();
            await TagAssignmentDatabase.DeleteTagAssignmentsForUserAsync(cancellationToken, userId)
                .ConfigureAndResultAwait();
            await CurrentTimestampDatabase.DeleteForUserAsync(userId, cancellationToken)
                .ConfigureAndResultAwait();

            await AutotaggingCommonRuleSetterDatabase.DeleteRulesForUserAsync(userId, cancellationToken)
                .ConfigureAndResultAwait();
            await AutotaggingRuleTestDatabase.DeleteForUserAsync(cancellationToken, userId)
                .ConfigureAndResultAwait();
            if (user != null)
                await _tagCombinationListDatabase.DeleteForUserAsync(cancellationToken, user.Name)
                    .ConfigureAndResultAwait();
            await _annualLeaveDatabase.DeleteAnnualLeaveRelatedDataForUserAsync(_userDatabase, cancellationToken, userId)
                .ConfigureAndResultAwait();
        }

        /// <summary>
        /// Scans every team member and every tag access right and deletes those whose user id or
        /// team id no longer resolves. Each deletion is logged so the removal can be traced.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            foreach (var teamUser in await _teamDatabase.GetAllTeamUsers(cancellationToken).ConfigureAndResultAwait())
            {
                // A team member whose user lookup returns false is removed by its own membership
                // Id, not by the user id.
                if (!await _userDatabase.TryGetByIdAsync(teamUser.UserId, cancellationToken).ConfigureAndResultAwait())
                {
                    await _teamDatabase.DeleteTeamMemberAsync(teamUser.Id, cancellationToken).ConfigureAndResultAwait();
                    _logger.Info(
                        $"Team member deleted because the user no longer exists. Id: {teamUser.UserId} Name: {teamUser.Name}.");
                }
            }

            // An empty array is supplied as the fallback result, so if that fallback is used the
            // loop simply has nothing to visit.
            foreach (var tagAccessRight in await TagAccessRightDatabase.GetAllAsync(cancellationToken)
                .ConfigureAndResultAwaitIgnoringCancellation(Array.Empty<TagAccessRight>()))
            {
                // The user check and the team check are independent. A null UserId or TeamId skips
                // its check, so a team-scoped right is never removed for lacking a user.
                if (tagAccessRight.UserId != null &&
                    !await _userDatabase.TryGetByIdAsync(tagAccessRight.UserId.Value, cancellationToken)
                        .ConfigureAndResultAwait())
                {
                    _logger.Info(
                        $"Tag AccessRight deleted because the user no longer exists. Id: {tagAccessRight.UserId} Tag Id: {tagAccessRight.TagId} Access Right: {tagAccessRight.Right}.");
                    await TagAccessRightDatabase.RemoveAsync(cancellationToken, tagAccessRight.Id)
                        .ConfigureAndResultAwait();
                }

                if (tagAccessRight.TeamId != null && !await _teamDatabase
                        .TryGetByIdAsync(tagAccessRight.TeamId.Value, cancellationToken).ConfigureAndResultAwait())
                {
                    _logger.Info(
                        $"Tag AccessRight deleted because the team no longer exists. Id: {tagAccessRight.TeamId} Tag Id: {tagAccessRight.TagId} Access Right: {tagAccessRight.Right}.");
                    await TagAccessRightDatabase.RemoveAsync(cancellationToken, tagAccessRight.Id)
                        .ConfigureAndResultAwait();
                }
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
            CancellationToken cancellationToken)
        {
            // The users are materialized once because the sequence is enumerated twice: once to
            // build the finder query and again for the join.
            var userArray = users.ToArray();
            try
            {
                // The impersonation scope lasts until the end of the try block, so both the
                // directory lookup and the database updates run under it.
                using var impersonation = await _userContextScopeFactory.CreateLocalImpersonationOfManicTimeServerAsync()
                    .ConfigureAwait(false);

                // Only users with the Windows login type are sent to the finder. Other users are
                // never renamed here.
                var adUsers = await _windowsUserFinder.GetUsersAsync(userArray.Where(user => user.LoginType == LoginType.Windows),
                    cancellationToken).ConfigureAndResultAwait();
                // The join pairs local and directory users by equal UserSourceInfo. A local user
                // with no directory match is skipped.
                foreach (var user in userArray.Where(user => user.LoginType == LoginType.Windows)
                    .Join(adUsers, user => user.UserSourceInfo, adUser => adUser.UserSourceInfo, (user, adUser) => (user, adUser)))
                {
                    // A rename needs both directory names to be non-blank and at least one of them
                    // to differ. For example, local Ann Lee against directory Ann Smith is
                    // updated, while a directory entry with a blank first name leaves the user
                    // untouched.
                    if (!string.IsNullOrWhiteSpace(user.adUser.FirstName)
                        && !string.IsNullOrWhiteSpace(user.adUser.LastName)
                        && (user.user.FirstName != user.adUser.FirstName || user.user.LastName != user.adUser.LastName))
                    {
                        // The full name is captured before the fields are overwritten so the log
                        // can show both the old and the new name.
                        var oldName = user.user.FullName;
                        user.user.FirstName = user.adUser.FirstName;
                        user.user.LastName = user.adUser.LastName;
                        await _userDatabase.UpdateUserNameAsync(user.user.Id, user.user.FirstName, user.user.LastName, cancellationToken).ConfigureAndResultAwait();
                        _logger.Info($"User {oldName} changed his name to {user.user.Name}.");
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Warning(
                    $"Following exception was thrown while updating user names from Active directory. Exception: {exception}.");
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAllAsync(cancellationToken).ConfigureAndResultAwait();
            // Each user yielded by DuplicatesBy on Name is looked up individually. The try block
            // inside the loop means one failed lookup does not stop the remaining users.
            foreach (var duplicatedNameUser in users.DuplicatesBy(user => user.Name))
            {
                try
                {
                    using var impersonation = await _userContextScopeFactory.CreateLocalImpersonationOfManicTimeServerAsync()
                        .ConfigureAwait(false);

                    var adUser = await _windowsUserFinder.GetByDomainAsync(duplicatedNameUser.UserSourceInfo, cancellationToken)
                        .ConfigureAndResultAwait();
                    // A null result means the directory has no entry for that source, so the user
                    // keeps its current name.
                    if (adUser is not null)
                    {
                        // Unlike the update from Active Directory, this path writes the directory
                        // names without checking them for blanks.
                        duplicatedNameUser.FirstName = adUser.FirstName;
                        duplicatedNameUser.LastName = adUser.LastName;
                        await _userDatabase.UpdateUserNameAsync(duplicatedNameUser.Id, duplicatedNameUser.FirstName, duplicatedNameUser.LastName, cancellationToken).ConfigureAndResultAwait();

                        _logger.Info($"User {duplicatedNameUser.Name} with UserSourceInfo {duplicatedNameUser.UserSourceInfo} changed his name to {duplicatedNameUser.FirstName} {duplicatedNameUser.LastName} to get rid of username duplicity.");
                    }
                }
                catch (Exception exception)
                {
                    _logger.Warning($"Following exception was thrown while renaming a duplicate username {duplicatedNameUser.Name}. Exception: {exception}.");
                }
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            await using (_multitenancySettings.EnterTemporaryAdminAccessScope()) // It can be Query Caller impersonated at this point. So we cannot read UserDatabase directly.
            await using (await _getOrCreateUserLock.EnterLockAsync(cancellationToken).ConfigureAndResultAwait())
            {
                // Cleanup and renaming run before any user is resolved, so the resolution below
                // sees pruned references and names that have already been renamed.
                await RemoveAllDeletedUserReferencesAsync(cancellationToken).ConfigureAndResultAwait();
                await RenameDuplicateUsernamesAsync(cancellationToken).ConfigureAndResultAwait();
            }

            // This check is the last chance to stop before the concurrent per-source work begins.
            // The lock has already been released at this point.
            cancellationToken.ThrowIfCancellationRequested();
            var users = await userSources.SelectConcurrentlyAsyncEx(
                    async userSource =>
                    {
                        var getUserResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAndResultAwait();
                        // A source that GetOrCreateUserAsync cannot resolve yields null. The
                        // free-version expiration is computed only for resolved users.
                        return getUserResult == null ? null : await UpdateUserFreeVersionExpiration(getUserResult.User).ConfigureAndResultAwait();
                    })
                .ConfigureAndResultAwait();
            // Null entries are dropped, so the array can be shorter than the number of sources
            // passed in.
            return users.Where(u => u != null).ToArray()!;
        }

        /// <summary>
        /// Sets FreeVersionExpiration and returns the same instance. There are three branches: no
        /// license, a community-eligible license, or a license trial. For example, if TrialDays
        /// were 30 and a user created 5 days before the license had a license trial ending 20 days
        /// after the user's creation, the user's own 30 days win, and because the user predates the
        /// license another 30 days are added, giving 60 days after creation.
        /// </summary>
        private async Task<ServerUser> UpdateUserFreeVersionExpiration(ServerUser user)
        {
            // Without any license, the free period is the default number of trial days counted
            // from the user's creation.
            if (!_licenseReader.TryGetLicense(out var license))
            {
                user.FreeVersionExpiration = user.Created.AddDays(ManicTimeLicenseDefaults.Instance.TrialDays);
            }
            else if (_licenseReader.CanBeCommunity(license))
            {
                // A community-eligible license gives the user ten years from creation.
                user.FreeVersionExpiration = user.Created.AddYears(10);
            }
            else
            {
                var trial = _licenseReader.GetTrialExpiration(license);
                // With no trial expiration on the license, the method returns early and
                // FreeVersionExpiration keeps whatever value it already had.
                if (trial is null)
                {
                    return user;
                }

                var userExpiration = user.Created.AddDays(ManicTimeLicenseDefaults.Instance.TrialDays);
                // The later of the license trial end and the user's own trial end is taken. Since
                // trial is non-null at this point, the result always has a value.
                user.FreeVersionExpiration = (trial >= userExpiration ? trial : userExpiration)!.Value;
                // Users created before the license get one extra trial period added on top of that
                // later date.
                if (user.Created < license.Created)
                {
                    user.FreeVersionExpiration = user.FreeVersionExpiration.Value.AddDays(ManicTimeLicenseDefaults.Instance.TrialDays);
                }
            }

            return user;
        }

    }
}
