using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Timelines and their change logs. Calls that take a timeline or a timestamp fail with
    /// DBConcurrencyException when the stored timeline has been saved since.
    /// </summary>
    public interface ITimelineService
    {
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken);

        /// <summary>
        /// Appends the changes to the public log and drops the private changes that they publish.
        /// </summary>
        Task<Timeline> ImportPublicChangesAsync(Timeline timeline, Change[] changes, TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment, CancellationToken cancellationToken);

        /// <summary>
        /// Public changes after the given one (all when null); DBConcurrencyException when the
        /// public log does not hold it.
        /// </summary>
        Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken);

        /// <summary>
        /// Gives the first private changes ids that continue the public log, stores them so, and
        /// returns them.
        /// </summary>
        Task<TimelineChanges> PrepareAndGetPrivateChangesAsync(Timeline timeline, int maxChangeCount, CancellationToken cancellationToken);

        /// <summary>
        /// Pending private changes become public and the private log goes.
        /// </summary>
        Task ChangeTimelineToMasterAsync(string timelineKey, string timestamp, CancellationToken cancellationToken);

        /// <summary>
        /// The timeline gets an empty private log.
        /// </summary>
        Task ChangeTimelineToReplicaAsync(string timelineKey, string timestamp, CancellationToken cancellationToken);
    }
}
