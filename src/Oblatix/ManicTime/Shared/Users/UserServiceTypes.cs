/*
 * Declares user-service contracts and small types. These cover the operations allowed for each
 * user, keyed by user id, the exceptions for a missing user and for the last active user, and the
 * Windows directory lookup contract.
 */
namespace Oblatix.ManicTime.Shared.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId,
        CancellationToken cancellationToken = default);
}

/// <summary>Existing is false for a user that was just created.</summary>
public record GetOrCreateUserResult(ServerUser User, bool Existing);

public enum ServerUserOperation
{
    Delete,
    Deactivate,
    Activate,
    ChangeEmail,
    ResetPassword
}

public static class UserTypeAndKey
{
    /// <summary>
    /// Joins with a colon: type "Windows" and key "k" give "Windows:k".
    /// </summary>
    public static string Format(string userType, string userKey) => $"{userType}:{userKey}";
}

public class UserNotFoundException() : Exception("User not found.");

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that type also catch this one.
/// </summary>
public class LastActiveUserException(string message) : InvalidOperationException(message);

public readonly record struct WindowsUserInfo(string UserName);

/// <summary>Looks users up in the Windows directory.</summary>
public interface IWindowsUserFinder
{
    Task<WindowsUserSource[]> GetUsersAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);
    Task<WindowsUserSource?> GetByDomainAsync(string? userSourceInfo, CancellationToken cancellationToken);
    WindowsUserInfo? Find(string username);
    WindowsUserSource? FindBySecurityId(string securityId);
}
