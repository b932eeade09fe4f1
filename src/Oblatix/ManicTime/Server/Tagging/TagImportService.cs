using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Tagging;

public class TagImportService(DbConnections connections)
{
    /// <summary>Copies the source's tags into the target (with OnlyMissing, only those it lacks) and stores the target.</summary>
    public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        target.Tags.AddRange(source.Tags.Except(target.Tags).ToArray());
        return connections.SaveAsync(TimelineService.Collection, target.TimelineKey, target, cancellationToken);
    }
}
