using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    private const string SchemaName = "ServerTags";

    /// <summary>The owner's server tag timeline (schema "ServerTags"), or null if the owner has none.</summary>
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.OwnerId == ownerId && t.Schema.Type.Name == SchemaName);
}
