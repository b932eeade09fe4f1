using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>Users' leaves: rows with a UserId.</summary>
public class LeaveService(DbConnections connections)
{
    public void DeleteDataForUser(int userId) => DeleteAllForUserAsync(userId, CancellationToken.None).Wait();

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        connections.DeleteWhereAsync("Leaves", "UserId", userId, cancellationToken);
}

public class LeaveTypeDatabase(DbConnections connections)
{
    /// <summary>This server holds one tenant: every leave type goes.</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => connections.DeleteWhereAsync("LeaveTypes", cancellationToken: cancellationToken);
}
