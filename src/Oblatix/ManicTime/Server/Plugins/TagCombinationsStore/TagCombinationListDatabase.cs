using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>Tag combination lists: rows with the UserName they belong to.</summary>
public class TagCombinationListDatabase(DbConnections connections)
{
    private const string Collection = "TagCombinationLists";

    public Task DeleteForUserAsync(CancellationToken cancellationToken, string userName) =>
        connections.DeleteWhereAsync(Collection, "UserName", userName, cancellationToken);

    /// <summary>This server holds one tenant: every list goes.</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => connections.DeleteWhereAsync(Collection, cancellationToken: cancellationToken);
}
