/*
 * Deletes users along with data tied to them, and records password-reset requests, working against
 * a user database, a timeline service and global app settings. Delete loads a user by id, saves a
 * deleted copy only when the user exists and isn't already deleted, and then passes the saved
 * record to RemoveAllUserReferencesAsync. The timeline and custom work time methods remove items
 * belonging to a given user id. ForgetPasswordAsync stores an encrypted reset secret and its date
 * on the matching user.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net.Mail;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;

using static Oblatix.ManicTime.Server.Settings.CustomWorkTimeSettings;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task Delete(int userId, CancellationToken cancellationToken)
		{
			using var p = Profiler.Task("UserService.Delete");

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();

			// An unknown id or an already-deleted user returns without error, so repeated calls do
			// nothing.
			if (user is not null && !user.Deleted)
			{
				// The saved result replaces the loaded user, so references are removed using the
				// record as stored.
				user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

				await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task DeleteAllUserTimelinesAsync(int userId, CancellationToken cancellationToken)
		{
			var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
			var timelinesToRemove = timelines.Where(t => t.BelongsToUser(userId));

			// Deletions run one at a time, each awaited in turn and tagged "DeleteUser".
			foreach (var timeline in timelinesToRemove)
				await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
		}

		public async Task ClearAllUserCustomWorkTimesAsync(int userId, CancellationToken cancellationToken)
		{

			var snapshot = _globalAppSettings.GetSnapshot();

			// With OpenIdConnect and multitenancy enabled, the updater comes from GetUpdaterAsync,
			// otherwise from the global scope; both branches then remove entries the same way.
			if (snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.Get<bool>("multitenancy.enabled"))
				using (var updater = await _globalAppSettings.GetUpdaterAsync())
				{
					var customWorkTimes = updater.GetWorkTimeCustomWorkTime();
					// ToArray fixes the matching entries before the collection they came from is
					// changed.
					var customWorkTimesToRemove = customWorkTimes.Where(cw => cw.UserAssigned(userId)).ToArray();

					// Nothing is committed when the user has no custom work times.
					if (customWorkTimesToRemove.Any())
					{
						customWorkTimes.RemoveRange(customWorkTimesToRemove);
						updater.SetWorkTimeCustomWorkTime(customWorkTimes);

						await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
					}
				}
			else
				using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync())
				{
					var customWorkTimes = updater.GetWorkTimeCustomWorkTime();

					var customWorkTimesToRemove = customWorkTimes.Where(cw => cw.UserAssigned(userId)).ToArray();

					if (customWorkTimesToRemove.Any())
					{
						customWorkTimes.RemoveRange(customWorkTimesToRemove);
						updater.SetWorkTimeCustomWorkTime(customWorkTimes);

						await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
					}
				}
		}


		public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var p = Profiler.Task("UserService.ForgetPasswordAsync");

			// Missing either the secret or the date throws before any lookup.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate is null)
				throw new ArgumentException("ForgetPassword arguments are missing.");

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();

			if (user is null)
				return null;

			// A user with a lock secret gets null, as an unknown user does, and nothing is saved.
			if (!string.IsNullOrEmpty(user.LockSecret))
				return null;

			// Only the secret is encrypted before storage; the date is stored as given.
			var forgetPasswordUser = user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);

			return await _userDatabase.SaveAsync(forgetPasswordUser, cancellationToken).ConfigureAwait(false);
		}
	}
}
