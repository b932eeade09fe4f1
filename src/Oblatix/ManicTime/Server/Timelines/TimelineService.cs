/*
 * Reads and deletes timeline documents through DbConnections in one collection keyed by the
 * timeline key. A delete that removes a row is logged. Clearing a user's timelines loads them all,
 * filters by owner and deletes each in turn, blocking until each call finishes.
 */
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>Timelines stored in the Documents table, on the scoped connection (so it joins an open transaction).</summary>
public class TimelineService(DbConnections connections) : ITimelineService
{
    /// <summary>
    /// The same collection name is used by TagImportService when it saves, so both work on the same
    /// rows.
    /// </summary>
    public const string Collection = "Timelines";

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        connections.GetAsync<Timeline>(Collection, timelineKey, cancellationToken);

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) =>
        connections.GetAllAsync<Timeline>(Collection, cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, string? deletedBy = null, CancellationToken cancellationToken = default)
    {
        // Logs only when DeleteAsync reports true, so a key with no row is not logged. The " by
        // ..." part appears only when deletedBy is given.
        if (await connections.DeleteAsync(Collection, timelineKey, cancellationToken).ConfigureAwait(false))
            ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}){(deletedBy == null ? "" : $" by {deletedBy}")}.");
    }

    public void ClearTimelinesForUser(int userId)
    {
        // Filtering uses BelongsToUser in memory. Each deletion runs one at a time with reason
        // ClearTimelinesForUser and no deletedBy.
        foreach (var timeline in GetTimelinesAsync(CancellationToken.None).GetAwaiter().GetResult().Where(t => t.BelongsToUser(userId)))
            DeleteTimelineAsync(timeline.TimelineKey, "ClearTimelinesForUser").GetAwaiter().GetResult();
    }
}
