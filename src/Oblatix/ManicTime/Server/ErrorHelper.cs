using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    /// <summary>
    /// Contains methods used for helping in error logging.
    /// </summary>
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorHelper"/> class.
        /// </summary>
        /// <param name="timelineService">The timeline service.</param>
        /// <param name="userDatabase">The user database.</param>
        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        /// <summary>
        /// Creates error message for a timeline.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <param name="timelineKey">The key of the timeline this error is for.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Created error message.</returns>
        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var timelineInfo = await GetTimelineInfoAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // Falls back to the bare key, so the original exception is still reported.
            if (timelineInfo == null)
            {
                return $"Error on timeline {timelineKey}. {ex}";
            }

            return $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
        }

        /// <summary>
        /// Returns null both when the timeline is missing and when any lookup throws, so building
        /// the error message never fails because of this helper.
        /// </summary>
        private async Task<Tuple<string, string, string, string>> GetTimelineInfoAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                if (timeline == null)
                {
                    return null;
                }

                var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);
                // SingleOrDefault throws if the owner id matches more than one user; the catch
                // below turns that into the key-only message.
                var user = users.SingleOrDefault();

                // Item order is key, owner display name (empty when no user matched), device name,
                // schema type name, matching the message format above.
                return Tuple.Create(timelineKey, user == null ? string.Empty : user.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
            }
            catch (Exception e)
            {
                // The lookup failure is logged on its own so it does not replace the exception
                // being reported.
                ApplicationLog.WriteError(e);
                return null;
            }
        }
    }
}
