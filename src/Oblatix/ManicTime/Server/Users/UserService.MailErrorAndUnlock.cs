/*
 * Updates stored ManicTime accounts in three ways: it records a mail error on a user, unlocks a
 * locked account when the caller supplies the matching lock secret and new credentials, and
 * refreshes names from Windows account details. Each method loads the user through _userDatabase,
 * checks its state, builds a changed user and saves it back, so nothing is saved unless every
 * check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.SetMailErrorAsync");

        // The query is narrowed to one id, so SingleOrDefault gives that user or null, and it
        // throws if more than one row comes back.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken)
            .ConfigureAwait(false);
        var user = users.SingleOrDefault();
        if (user == null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        if (user.UserType != "ManicTime")
        {
            throw new InvalidOperationException("Invalid user type");
        }

        // A mail error is accepted only for a ManicTime user that still holds a lock secret.
        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }

        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.UnlockUserAsync");

        // The cast throws InvalidCastException when the source is not a ManicTime user.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        var foundUsers = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                CancellationToken.None).ConfigureAwait(false);
        var foundUser = foundUsers.SingleOrDefault();
        // The stored lock secret is kept encrypted, so it is decrypted before being compared with
        // the plain secret the caller sent; a missing user or a mismatch returns null without
        // saving.
        if (foundUser?.LockSecret == null || TripleDesCipher.Decrypt(foundUser.LockSecret) != manicTimeUser.LockSecret)
        {
            return null;
        }

        // The password goes through the hasher, while the token and cookie secret use the same
        // cipher as the lock secret.
        var encryptedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
        var encryptedToken = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var encryptedCookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        var result = foundUser.Unlock(encryptedPassword, encryptedToken, encryptedCookieSecret);
        return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

        // The Windows lookup runs only under Windows authentication and uses the user key as the
        // security id.
        var windowsUser = (_globalAppSettings.GetSnapshot().AuthenticationType() == "Windows")
            ? _windowsUserFinder.FindBySecurityId(user.UserKey)
            : null;
        if (windowsUser is null)
        {
            return;
        }

        var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        var displayName = details?.Name;

        // A save happens when a known display name differs or when the username differs; if no
        // name comes back from the details, the current display name is kept.
        if (displayName is not null && user.DisplayName != displayName || user.Username != windowsUser.Username)
        {
            await _userDatabase.SaveAsync(
                    user.Update(windowsUser.Username, displayName ?? user.DisplayName, user.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

}
