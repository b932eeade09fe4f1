/*
 * Resolves username clashes and resets user passwords against the user database.
 * RenameDuplicateUsernames finds usernames that differ only in letter case, keeps one user per
 * group and renames the others with an "_old" suffix. ResetPasswordAsync and
 * ResetPasswordHardAsync both look a user up by type and key, hash the new password, encrypt the
 * token and cookie secret, and save the updated user. Only ResetPasswordAsync also requires the
 * supplied reset secret to match the stored one, and it returns null when it does not.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Users;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {

        using var _ = Profiler.Task("UserService.RenameDuplicateUsernames");
        // Grouping ignores case, so "Ann" and "ann" land in one group; groups with a single user
        // are skipped.
        foreach (var duplicates in (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(u => u != null).GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToArray()).Where(p => p.Value.Length > 1))
        {
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(duplicates.Key) : null;


            // Under Windows authentication, the user whose name matches the Windows account
            // exactly, case included, keeps the name; otherwise the first user in the group does.
            var activeUser = windowsUser != null ? duplicates.Value.SingleOrDefault(u => u.Username == windowsUser.Value.UserName) ?? duplicates.Value[0] : duplicates.Value[0];
            var i = 0;
            foreach (var user in duplicates.Value.Where(u => u.UserId != activeUser.UserId))
            {
                // Suffixes count per group: with "ann" kept, "Ann" becomes "Ann_old" and "ANN"
                // becomes "ANN_old1", each keeping its own casing.
                var newUsername = user.Username + "_old" + (i == 0 ? "" : i.ToString());
                await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                i++;
            }
        }
    }

    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordAsync");

        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        // The stored secret is decrypted before comparing, and FixedTimeEquals does not stop at
        // the first differing byte. No user, no stored secret, or a mismatch all end in a null
        // result.
        if (user == null || user.PasswordResetSecret == null ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(TripleDesCipher.Decrypt(user.PasswordResetSecret) ?? string.Empty),
                Encoding.UTF8.GetBytes(manicTimeUser.PasswordResetSecret)))
        {
            return null;
        }

        // Only the hash of the password is saved, while the token and cookie secret are stored
        // encrypted.
        var password = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var savedUser = user.ResetPassword(password, token, cookieSecret);
        return await _userDatabase.SaveAsync(savedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordHardAsync");

        if (string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        // Unlike ResetPasswordAsync, this path checks no reset secret; finding the user is enough.
        if (user == null)
        {
            return null;
        }

        var password = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var savedUser = user.ResetPasswordHard(password, token, cookieSecret);
        return await _userDatabase.SaveAsync(savedUser, cancellationToken).ConfigureAwait(false);
    }
}
