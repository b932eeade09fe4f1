/*
 * Defines the stored user record and how users are selected. ServerUser's change methods return
 * with-copies, and some chain: ResetPassword runs ResetPasswordHard and then RemoveResetPassword.
 * UserDatabaseQuery is a filter whose Matches requires every criterion at once. IUserDatabase is
 * the store contract that takes it. Deactivate and Delete both only set the Deleted flag.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum LoginType
{
    ManicTime,
    Windows
}

/// <summary>
/// A stored user; the copy-returning methods give the changed user, which the caller saves.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public int Id => UserId;
    public string UserType { get; init; } = "ManicTime";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string Name { get; init; } = "";
    public string DisplayName => Name;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// Trimmed join of the two names. FirstName "A" with no LastName gives "A"; neither name gives
    /// an empty string.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
    /// <summary>
    /// Any UserType other than exactly "Windows" maps to ManicTime.
    /// </summary>
    public LoginType LoginType => UserType == "Windows" ? LoginType.Windows : LoginType.ManicTime;
    public string? UserSourceInfo { get; init; }
    public string? Email { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public bool Deleted { get; init; }
    public bool Archived { get; init; }
    public DateTime Created { get; init; }
    public DateTime? FreeVersionExpiration { get; set; }

    /// <summary>
    /// A null display name becomes an empty Name, and Created is the current UTC time. UserId stays
    /// 0, so UserDatabase.SaveAsync assigns the next id.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string? displayName, string? email, string? avatarUrl,
        string? password, string? lockSecret, int lockSecretVersion, string? passwordResetToken) =>
        new()
        {
            UserType = userType, UserKey = userKey, Username = username, Name = displayName ?? "", Email = email, Password = password,
            LockSecret = lockSecret, PasswordResetSecret = passwordResetToken, Created = DateTime.UtcNow
        };

    /// <summary>
    /// Builds through the first overload, then adds the token and the cookie secret.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string name, byte[]? accessSalt, string? authToken,
        string? authTokenSecret, string? emailAddress, int loginAttempts, string? comment) =>
        CreateNew(userType, userKey, username, name, emailAddress, null, null, null, 0, null) with { Token = authToken, CookieSecret = authTokenSecret };

    public ServerUser Archive() => this with { Archived = true };

    /// <summary>
    /// Sets Deleted, which UserDatabaseQuery excludes by default and which
    /// UsersAllowedOperationsBuilder counts as not active.
    /// </summary>
    public ServerUser Deactivate() => this with { Deleted = true };

    /// <summary>
    /// Same as Deactivate: the row stays and only the flag is set.
    /// </summary>
    public ServerUser Delete() => Deactivate();

    public ServerUser Update(string username, string name, string userKey) => this with { Username = username, Name = name, UserKey = userKey };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Clears the lock and replaces the password, token and cookie secret together.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with { LockSecret = null, Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    /// <summary>
    /// Unlike ResetPasswordHard, this also clears the reset secret and date, dropping the pending
    /// reset.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();

    /// <summary>
    /// Leaves any pending reset secret and date in place; the password may be null.
    /// </summary>
    public ServerUser ResetPasswordHard(string? password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };
}

/// <summary>Which users <see cref="IUserDatabase.GetAsync"/> returns; by default all but those marked deleted.</summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public (string UserType, string UserKey)? UserTypeAndKey { get; init; }
    public int[]? UserIds { get; init; }
    /// <summary>
    /// Archived users are included unless this is turned off. Users marked deleted are excluded
    /// unless IncludeMarkedAsDeleted is set.
    /// </summary>
    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserTypeAndKey = (userType, userKey) };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    /// <summary>
    /// A null criterion matches every user. For example, All.WithUserIds(3) matches user 3 whether
    /// archived or not, but only if that user is not marked deleted.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (UserTypeAndKey == null || (user.UserType, user.UserKey) == UserTypeAndKey) && (UserIds == null || UserIds.Contains(user.UserId))
        && (IncludeArchived || !user.Archived) && (IncludeMarkedAsDeleted || !user.Deleted);
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    Task<ServerUser[]> GetAllAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
    Task<ServerUser?> GetByIdOrNullAsync(int userId, CancellationToken cancellationToken);
    Task<bool> TryGetByIdAsync(int userId, CancellationToken cancellationToken);
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
    Task UpdateUserNameAsync(int userId, string? firstName, string? lastName, CancellationToken cancellationToken);
    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}
