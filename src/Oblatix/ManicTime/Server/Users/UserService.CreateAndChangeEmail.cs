/*
 * Handles user accounts: checks whether an operation is allowed on a user, creates users,
 * deactivates them and changes their email. The permission check and user creation both ask
 * IsUserCountBelowLicenseLimitAsync whether the license has room, at the moment of the call. Each
 * write builds a new ServerUser from the one it loaded (through Archive, Deactivate, Update or
 * ResetPasswordHard) and saves it through the user database.
 */
namespace Oblatix.ManicTime.Server.Users;

using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public partial class UserService : IUserService
{
    public async Task<bool> CheckAllowedOperationAsync(
        int currentUserId,
        ServerUser user,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken)
    {
        // The authentication type and the license headroom are read on every call, so the answer
        // reflects current settings and the current user count.
        string authType = this._globalAppSettings.GetSnapshot().AuthenticationType();

        bool isUserCountBelowLicenseLimit = await this.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        UsersAllowedOperationsBuilder builderForUsers = new(new UserAllowedOperationsBuilder(
            authType,
            currentUserId,
            isUserCountBelowLicenseLimit));
        // True only when the requested operation is among those the builder allows for this target
        // user.
        return builderForUsers.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var handle = Profiler.Task("UserService.CreateUserAsync");

        // A source that is not a ManicTimeUser throws InvalidCastException here, before the
        // argument checks.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Username) || !manicTimeUser.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        // The lock secret is stored encrypted, and a new user starts at lock secret version 1.
        string lockSecret = TripleDesCipher.Encrypt(manicTimeUser.LockSecret);
        ServerUser? serverUser = ServerUser.CreateNew(
            "ManicTime",
            manicTimeUser.UserKey,
            manicTimeUser.Username,
            manicTimeUser.DisplayName,
            email: null,
            avatarUrl: null,
            password: null,
            lockSecret,
            lockSecretVersion: 1,
            passwordResetToken: null);

        // Over the license limit, creation still succeeds, but the user is saved in archived form.
        if (!await this.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
        {
            serverUser = serverUser.Archive();
        }

        // Returns the value that SaveAsync hands back, not the object built above.
        serverUser = await this._userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        return serverUser;
    }

    public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var serverUsers = await this._userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault throws if more than one user matches the type and key, and gives null
        // when none does.
        var user = serverUsers.SingleOrDefault();

        if (user == null)
        {
            // A missing user is reported by returning null, not by throwing.
            return null;
        }

        var deactivatedUser = user.Deactivate();
        return await this._userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This only works for manictime users. Others must change their email on their auth source.
    /// </summary>
    public async Task ChangeUserEmailAsync(
        int userId,
        string email,
        CancellationToken cancellationToken)
    {
        using var handle = Profiler.Task("UserService.ChangeUserEmailAsync");

        var users = await this._userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // Users of any other type are rejected here.
        if (user.UserType != "ManicTime")
        {
            throw new UserNotFoundException();
        }

        var template = user.Update(email, user.Name, email);
        // The existing password is kept, and two freshly generated tokens are encrypted and passed
        // in.
        var updatedUser = template.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(this._tokenGenerator.Generate()), TripleDesCipher.Encrypt(this._tokenGenerator.Generate()));

        await this._userDatabase.SaveAsync(updatedUser, CancellationToken.None);

        // The log uses the fields of the user as loaded before the update.
        this._logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }
}
