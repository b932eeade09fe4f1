/*
 * Keeps each user's allowed annual leave per year as JSON documents in the AnnualLeaves
 * collection.
 */
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeaveId(int TimelineOwnerUserId, int Year);

public record AnnualLeave(AnnualLeaveId Id, double Days);

/// <summary>Allowed annual leave per user and year.</summary>
public class AnnualLeaveDatabase(DbConnections connections)
{
    private const string Collection = "AnnualLeaves";

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => connections.GetAllAsync<AnnualLeave>(Collection, cancellationToken);

    /// <summary>
    /// Deletes the row whose id text is "owner/year", for example "5/Y" for user 5 and year Y.
    /// </summary>
    public Task DeleteAsync(AnnualLeaveId id, CancellationToken cancellationToken) =>
        connections.DeleteAsync(Collection, $"{id.TimelineOwnerUserId}/{id.Year}", cancellationToken);

    /// <summary>
    /// The dotted property becomes the JSON path $.Id.TimelineOwnerUserId, so every year of that
    /// user is removed.
    /// </summary>
    public Task DeleteAnnualLeaveRelatedDataForUserAsync(IUserDatabase userDatabase, CancellationToken cancellationToken, int userId) =>
        connections.DeleteWhereAsync(Collection, "Id.TimelineOwnerUserId", userId, cancellationToken);
}
