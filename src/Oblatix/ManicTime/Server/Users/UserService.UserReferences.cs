/*
 * Deletes a server user and everything linked to them: timelines, server roles, leaves,
 * notifications, annual leave entries, team memberships, custom work times, screenshots, per-user
 * settings and finally the user record. The first group of deletions runs inside a user context
 * scope built for that user, and the later steps run after that scope is disposed. In multitenant
 * mode, leave types and tag combination lists for the tenant are removed too. Each step is awaited
 * before the next starts.
 */
using Autofac;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.MultiTenancy;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public virtual async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
		{
			using var _  = Profiler.Task("UserService.RemoveAllUserReferences", null);

			// The context has no authorization token and carries this user's settings scopes, so
			// the scoped deletions below run with this user as the current context.
			var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId));
			using (var __ = _userContextScopeFactory.Create(userContext))
			{
				await DeleteAllUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
				await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
				await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
				await _notificationService.DeleteAllForUser(user.UserId, cancellationToken).ConfigureAwait(false);

				var allowedLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
				// An annual leave entry is deleted when its Id.TimelineOwnerUserId equals
				// user.UserId.
				var annualLeaves = allowedLeaves.Where(x => x.Id.TimelineOwnerUserId == user.UserId).ToArray();
				foreach (var item in annualLeaves) await _annualLeaveDatabase.DeleteAsync(item.Id, CancellationToken.None).ConfigureAwait(false);

				if (_multitenancySettings.Enabled)
				{
					await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
					await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
				}
			}

			var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			foreach (var team in teams)
			{
				// Only teams that list the user are rewritten, so a user who is in no team causes
				// no saves.
				if (team.Members.Any(x => x.MemberUserId == user.UserId))
				{
					await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
				}
			}

			await ClearAllUserCustomWorkTimesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

			await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);
			// The updater is limited to the User scope keyed by this user's id. Every root key
			// found there is deleted, and the deletions take effect on commit.
			using (var globalSettings = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], null, cancellationToken).ConfigureAwait(false))
			{
				var allRootKeys = globalSettings.GetAllRootKeys();

				foreach (var key in allRootKeys)
				{
					globalSettings.Delete(key, DeleteOptions.AnyRoot);
				}

				await globalSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
			// The user record is deleted last, after all the references above have been removed.
			await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
		}
	}
}
