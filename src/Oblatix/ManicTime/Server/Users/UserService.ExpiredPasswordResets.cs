/*
 * Clears stale password resets: it loads every user, keeps those holding a reset secret that is
 * either undated or more than a day old, and saves each one, in turn, as returned by
 * RemoveResetPassword.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
                var usersWithResetPassword = users.Where(a =>
                {
                    if (a.PasswordResetSecret != null)
                    {
                        if (a.PasswordResetDate != null)
                        {
                            // Local time is compared with the stored date. For example, a reset
                            // made 30 hours ago gives 1.25 days and is removed, while one exactly
                            // 24 hours old gives 1 and stays.
                            var diff = DateTime.Now.Subtract(a.PasswordResetDate.Value);
                            return diff.TotalDays > 1;
                        }

                        // An undated secret can never age, so it counts as expired.
                        return true;
                    }

                    return false;
                });

                // Where is lazy, so the filter runs while this loop enumerates.
                foreach (var user in usersWithResetPassword)
                {
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
    }
}
