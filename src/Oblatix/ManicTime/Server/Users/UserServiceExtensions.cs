/*
 * Lets a caller ask for one user's allowed operations through the bulk method of IUserService.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
        ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        var users = await userService.GetAllowedOperationsAsync([user], currentUserId, cancellationToken)
            .ConfigureAwait(false);
        // The bulk call gets a one-user list, so Single takes the operation set of its only entry.
        return users.Single().Value;
    }
}
