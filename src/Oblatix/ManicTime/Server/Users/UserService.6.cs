using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.GetOrCreateUsersAsync");
            List<ServerUser> users = new List<ServerUser>();
            foreach (var user in userSources)
            {
                var result = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
                users.Add(result.ServerUser);
            }
            return users.ToArray();
        }

        /// <summary>
        /// Checks if there is enough space to add this new user.
        /// </summary>
        public async Task<bool> IsEnoughSpaceToAddNewUserAsync(CancellationToken cancellationToken)
        {
            var license = _licenseReader.GetSystemLicense();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

            int userCount = users.Length;
            var maxCount = license?.Restrictions.MaxUserCount ?? 1;
            bool enoughSpace = userCount < maxCount;
            return enoughSpace;
        }


        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.LockUserAsync");
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret)) throw new ArgumentException("LockUser arguments are missing.");

            // Retrieve existing
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            if (serverUser == null) return null;

            var lockedServerUser = serverUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
            return await _userDatabase.SaveAsync(lockedServerUser, cancellationToken).ConfigureAwait(false);
        }


        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            foreach (var user in users.Where(a => a.Deleted))
            {
                await RemoveAllUserReferencesAsync(user, cancellationToken);
            }
        }
    }
}
