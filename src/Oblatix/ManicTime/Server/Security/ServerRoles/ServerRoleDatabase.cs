/*
 * Keeps each server role as a JSON document keyed by its name, and removes a user from the roles.
 */
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public record ServerRole(string Name, int[] UserIds);

/// <summary>Server roles and their users, one row per role.</summary>
public class ServerRoleDatabase(DbConnections connections)
{
    private const string Collection = "ServerRoles";

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        // Only roles that list the user are rewritten, each saved under its name with the id
        // filtered out. Each save is separate, so without an outer transaction a failure leaves
        // the earlier roles already changed.
        foreach (var role in (await connections.GetAllAsync<ServerRole>(Collection, cancellationToken).ConfigureAwait(false)).Where(r => r.UserIds.Contains(userId)))
            await connections.SaveAsync(Collection, role.Name, role with { UserIds = role.UserIds.Where(id => id != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Does the same as removing the user from all roles.
    /// </summary>
    public Task RemoveUserFromRoleAsync(int userId, CancellationToken cancellationToken) => RemoveUserFromAllServerRolesAsync(userId, cancellationToken);
}
