/*
 * Checks license seats and locks users: one method compares the count of non-archived users with
 * the license's user limit, the other finds a stored user by type and key, locks it with an
 * encrypted secret and saves it.
 */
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
        /// <summary>
        /// Checks if there is enough space to add this new user.
        /// </summary>
        public async Task<bool> IsEnoughSpaceToAddNewUserAsync(CancellationToken cancellationToken)
        {
            var license = _licenseReader.GetSystemLicense();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

            int userCount = users.Length;
            // Without a license the limit is one, so a single existing user fills it (1 < 1 is
            // false).
            var maxCount = license?.Restrictions.MaxUserCount ?? 1;
            return userCount < maxCount;
        }


        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.LockUserAsync");
            // Any other IUserSource type makes this cast throw InvalidCastException.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret)) throw new ArgumentException("LockUser arguments are missing.");

            // Retrieve existing
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            // More than one match for type and key throws; no match returns null.
            var serverUser = users.SingleOrDefault();
            if (serverUser == null) return null;

            // The secret is encrypted before Lock; Lock's result, not serverUser, is what gets
            // saved.
            var lockedServerUser = serverUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
            return await _userDatabase.SaveAsync(lockedServerUser, cancellationToken).ConfigureAwait(false);
        }


    }
}
