/*
 * Finds a stored server user by user type and key, or creates and saves one when none exists.
 * Concurrent get-or-create calls for the same type and key are serialized through a keyed lock, so
 * the lookup and the save act as one step. A new user is archived before saving when the user
 * count is not below the license limit. An existing user has its username refreshed from the
 * source. Allowed operations for a set of users are computed from the global authentication type,
 * the current user id and the license state.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetAsync");

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

            // SingleOrDefault yields null when nothing matches and throws if more than one stored
            // user has this type and key.
            return (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }
        
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");
            // The lock key is the formatted type and key, so only calls for the same user wait on
            // each other.
            using var __ = await _getOrCreateUserLock.LockAsync(
                UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            ServerUser? user = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            if (user is null)
            {
                // This is an exact type check: a missing ManicTimeUser is reported as not found
                // rather than created, while any other source type is created.
                if (userSource.GetType() == typeof(ManicTimeUser))
                    throw new UserNotFoundException();

                using var ___ = Profiler.Task("CreateUser");
                
                var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

                user = ServerUser.CreateNew(
                    userType: userSource.UserType,
                    userKey: userSource.UserKey,
                    username: userSource.Username ?? "",
                    name: userDetails.Name ?? "",
                    accessSalt: default,
                    authToken: default,
                    authTokenSecret: default,
                    emailAddress: default,
                    loginAttempts: default,
                    comment: default);

                // The user is still saved when over the limit, but in archived form.
                if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                    user = user.Archive();

                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

                // False marks a newly created user; the final return passes true for one that
                // already existed.
                return new GetOrCreateUserResult(user, false);
            }
            else if (user.Username != (userSource.Username ?? ""))
            {
                user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey), cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(user, true);
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetOperationsAllowedForUsersAsync(
            IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
        {
            var globalSettings = _globalAppSettings.GetSnapshot();
            var authenticationType = globalSettings.AuthenticationType();
            // The license check runs once and its result is shared by every user's operations.
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            var usersOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
                authenticationType, currentUserId, isUserCountBelowLicenseLimit));
            
            // ToDictionary throws if two users share a UserId.
            return users.ToDictionary(a => a.UserId, a => usersOperationsBuilder.GetOperations(a));
        }
    }
}
