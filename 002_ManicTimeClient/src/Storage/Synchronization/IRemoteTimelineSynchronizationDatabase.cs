using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Storage.Synchronization
{
    /// <summary>
    /// The server's side of timeline sync.
    /// </summary>
    public interface IRemoteTimelineSynchronizationDatabase
    {
        /// <summary>
        /// Null when the server has no such timeline.
        /// </summary>
        Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken);

        /// <summary>
        /// Appends the changes when the server's log still ends at expectedLastChangeId (creating
        /// the timeline when it has none), else DBConcurrencyException. A lock key keeps others out
        /// until it is unlocked.
        /// </summary>
        Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, string homeEnvironmentId,
            RandomSequence expectedLastChangeId, Change[] changes, string lockKey, CancellationToken cancellationToken);

        /// <summary>
        /// Null when the server's log does not hold afterChangeId.
        /// </summary>
        Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken);

        Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken);
    }
}
