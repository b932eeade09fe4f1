using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do to a user: not delete or deactivate themselves; change the email
/// and reset the password of accounts (unless another sign-in type is set); activate an archived
/// user while the licence has seats.
/// </summary>
public class UserAllowedOperationsBuilder(string? authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> GetOperations(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.UserId != currentUserId)
            operations.UnionWith([ServerUserOperation.Delete, ServerUserOperation.Deactivate]);
        if (user.UserType == "ManicTime" && (authenticationType ?? "ManicTime") == "ManicTime")
            operations.UnionWith([ServerUserOperation.ChangeEmail, ServerUserOperation.ResetPassword]);
        if (user.Archived && isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Activate);
        return operations;
    }
}

/// <summary>
/// Allowed operations for users judged together: given the whole set, the last active user of
/// the set may not be deactivated.
/// </summary>
public class UsersAllowedOperationsBuilder
{
    private readonly UserAllowedOperationsBuilder _userBuilder;
    private readonly ServerUser[]? _users;

    public UsersAllowedOperationsBuilder(int currentUserId, IEnumerable<ServerUser>? users = null)
        : this(new UserAllowedOperationsBuilder(null, currentUserId, false))
    {
        _users = users?.ToArray();
    }

    public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
    {
        _userBuilder = userBuilder;
    }

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>(_userBuilder.GetOperations(user));
        if (_users != null && _users.Count(u => !u.Deleted) < 2)
            operations.Remove(ServerUserOperation.Deactivate);
        return operations;
    }

    public IReadOnlySet<ServerUserOperation> GetOperations(ServerUser user) => GetAllowedOperations(user);
}
