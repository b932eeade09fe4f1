/*
 * Removes a user's notifications from the document table.
 */
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>Users' notifications: rows with a UserId.</summary>
public class NotificationService(DbConnections connections)
{
    /// <summary>
    /// Matches the top-level UserId of each Notifications document, for example 5.
    /// </summary>
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        connections.DeleteWhereAsync("Notifications", "UserId", userId, cancellationToken);
}
