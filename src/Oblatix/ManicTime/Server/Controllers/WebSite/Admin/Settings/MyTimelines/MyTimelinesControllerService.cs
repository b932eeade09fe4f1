/*
 * Merges one timeline's tags into its owner's server tag timeline and then deletes the source
 * timeline. The caller needs EditTimelines. TimelineLockService locks the source for the whole
 * merge and the target only for the import, each with a ten second limit. Because the source lock
 * is taken first, this method always locks the source before the target. A missing source, a
 * missing server tag timeline, or a source that already is that server tag timeline stops the
 * merge before anything is imported or deleted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Tagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TagImportService tagImportService, TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        // The source stays locked from its read to its deletion, so no change made to it meanwhile is
        // lost. A lock not obtained within ten seconds stops the merge before anything is deleted.
        using var sourceLock = await _timelineLockService.LockTimelineForUpdateAsync(sourceTimelineKey, TimeSpan.FromSeconds(10), cancellationToken);
        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey);
        if (sourceTimeline == null)
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

        // The source timeline's owner decides which server tag timeline receives the tags.
        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken);
        if (serverTagTimeline == null)
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        // Without this check, the server tag timeline would be imported into itself and then
        // deleted.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            throw new OperationValidationException($"Cannot merge same timeline!");

        // The target is locked for the import alone.
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken))
        {
            // If the import throws, control never reaches the delete below, and the source
            // timeline is kept.
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.OnlyMissing, cancellationToken);
        }

        // The delete runs after the target lock is released but while the source lock is still
        // held. The using declaration releases the source lock when the method exits, including
        // when it throws.
        await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken);
    }
}
