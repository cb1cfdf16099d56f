using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server {
  public class ErrorHelper {
    readonly Oblatix.CyveTor.Shared.Timelines.ITimelineService _timelineService;
    readonly Oblatix.CyveTor.Shared.Users.IUserDatabase _userDatabase;

    public ErrorHelper(Oblatix.CyveTor.Shared.Timelines.ITimelineService timelineService, Oblatix.CyveTor.Shared.Users.IUserDatabase userDatabase) {
      _timelineService = timelineService;
      _userDatabase = userDatabase;
    }

    /// <summary>
    /// Falls back to the key alone when the timeline is missing or its lookup fails. The exception
    /// is written with its ToString output.
    /// </summary>
    public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken) {
      var pair = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
      if (pair == null) {
        return $"Error on timeline {timelineKey}. {ex}";
      }

      return $"Error on timeline {pair.Item1}, {pair.Item2}, {pair.Item3}, {pair.Item4}. {ex}";
    }

    /// <summary>
    /// Any failure, cancellation included, is logged and turned into null, so building the message
    /// never throws over the original error.
    /// </summary>
    async Task<Tuple<string, string, string, string>?> CreateTimelineAsync(string timelineKey, CancellationToken cancellationToken) {
      try {
        var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        if (timeline is null) {
          return null;
        }

        var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);

        // More than one user throws, and that lands in the catch. No user gives an empty name.
        var user = users.SingleOrDefault();
        // Key, owner name, device name and schema type name, in that order.
        return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(null), timeline.Schema.Type.Name);
      } catch (Exception ex) {
        Oblatix.CyveTor.Shared.Logging.ApplicationLog.WriteError(ex);
        return null;
      }
    }
  }
}
