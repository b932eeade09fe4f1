/*
 * Lists every timeline for the admin page and passes merge requests on to
 * MyTimelinesControllerService. Get needs the EditTimelines right. For each timeline it then loads
 * the owner's server tag timeline and user, so each row can show the owner's username and whether
 * the timeline can be merged into that server tag timeline.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

[Authorize]
[Route("ui-api/mytimelines")]
public class MyTimelinesController(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService,
    MyTimelinesControllerService myTimelinesControllerService, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserDatabase userDatabase) : Controller
{
    [HttpGet]
    public async Task<TimelineViewModel[]> Get(CancellationToken cancellationToken)
    {
        // Throws NotAuthorizedException before any timeline is read when the signed-in user lacks
        // the right.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);
        var rows = new List<TimelineViewModel>();
        foreach (var timeline in await timelineService.GetTimelinesAsync(cancellationToken))
        {
            // Null when the owner has no timeline with the ServerTags schema, and CanMerge is then
            // false. For example, if owner 7 has ServerTags timeline A and timeline B, row A gets
            // false because the keys match, and row B gets true.
            var serverTagTimeline = await serverTagTimelineService.GetServerTagTimelineAsync(timeline.OwnerId, cancellationToken);
            // A row is still added when the owner's user is missing, and Username is then null.
            rows.Add(new TimelineViewModel
            {
                Username = (await userDatabase.GetByIdOrNullAsync(timeline.OwnerId, cancellationToken))?.Username,
                TimelineKey = timeline.TimelineKey,
                SchemaName = timeline.Schema.Type.Name,
                DisplayName = timeline.DisplayName,
                UpdatedUtcTime = timeline.UpdatedUtcTime,
                CurrentChangeId = timeline.CurrentChangeId,
                Version = timeline.Version,
                DeviceDisplayName = timeline.GetDeviceDisplayName(),
                // The page offers only what this controller does: merge, no delete (CanDelete stays false).
                CanMerge = serverTagTimeline != null && serverTagTimeline.TimelineKey != timeline.TimelineKey
            });
        }
        return rows.ToArray();
    }

    /// <summary>
    /// A POST to ui-api/mytimelines/{timelineKey}/merge hands the key and token to
    /// MergeTimelineIntoServerTagTimelineAsync and returns its task.
    /// </summary>
    [HttpPost("{timelineKey}/merge")]
    public Task Merge(string timelineKey, CancellationToken cancellationToken) =>
        myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
}
