/*
 * Contract for reading and deleting stored timelines. Deletion takes a reason and an optional
 * actor, and the per-user clear is synchronous.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, string? deletedBy = null, CancellationToken cancellationToken = default);

    /// <summary>Deletes every timeline the user owns.</summary>
    void ClearTimelinesForUser(int userId);
}
