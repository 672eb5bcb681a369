/*
 * Connects the local timeline service to synchronization: it reads timeline state, imports public
 * changes, creates and deletes replicas, and collects private changes. Each writing method first
 * takes a per-timeline update lock from the lock service with a five-second timeout, and releases
 * it when its using block ends. Methods that depend on position compare the caller's expected last
 * change ID with the end of the public log's committed range, and throw DBConcurrencyException if
 * they differ. Each returned state is built by one helper, which also looks up the timeline's
 * environment to get its device name.
 */
namespace ManicTime.Client
{
    using Oblatix.ManicTime.Shared.DeviceInformation;
    using Oblatix.ManicTime.Shared.SystemInformation;
    using Shared.Storage.Timelines;
    using Shared.Storage.Timelines.ChangeLogs;
    using Shared.Storage.Timelines.ChangeLogs.Schema;
    using Shared.Storage.Timelines.Diagnostics;
    using System;
    using System.Data;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        /// <summary>
        /// One timeout for every lock taken here; what happens when it runs out is decided by the
        /// lock service.
        /// </summary>
        private static readonly TimeSpan TimelineLockTimeout = TimeSpan.FromSeconds(5);

        public LocalTimelineSynchronizationDatabase(
            ITimelineService timelineService, 
            TimelineLockService timelineLockService,
            IDeviceInfoReader deviceInfoReader,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        /// <summary>
        /// Reads without taking a lock. Returns null instead of throwing when the service finds no
        /// timeline for the key.
        /// </summary>
        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline == null)
            {
                return null;
            }

            return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            ManicTime.Storage.RandomSequence expectedLastChangeId,
            Change[] changes,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken)
        {
            using (var timelineLock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                // Optimistic check: the caller's expected ID must equal the end of the committed
                // public range. Static Equals treats two nulls as equal, so a timeline with no
                // committed public changes passes only if the caller also expects null. A missing
                // timeline, log or range makes the chain null.
                if (!Equals(expectedLastChangeId, timelineLock.Timeline?.PublicChangeLog?.CommitedRange?.To))
                {
                    throw new DBConcurrencyException(
                        $"Unexpected last change ID for timeline '{timelineKey}'. " + 
                        $"Expected '{expectedLastChangeId}', but was '{timelineLock.Timeline?.GetLastChangeId()}'.");
                }

                // Starts from an empty set of property updates and lets the helper add the master
                // change sequence to it.
                var updates = ManicTime.Client.Synchronization.LastMasterChangeSequenceHelper.UpdateLastMasterChangeSequence(
                    TimelinePropertyUpdates.Empty,
                    lastMasterChangeSequence);
                // The import runs while the same lock is still held, so the check above and the
                // write happen under one lock.
                var timeline = await _timelineService.ImportPublicChangesAsync(timelineLock.Timeline, changes, updates, null, cancellationToken)
                    .ConfigureAwait(false);
                // State is built from the timeline that the import returned, so it shows the new
                // end of the committed range.
                return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(
            string timelineKey,
            ManicTime.Storage.RandomSequence afterChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken)
        {
            // Takes no lock. A DBConcurrencyException from the service becomes a null result, so
            // the caller gets no batch instead of an exception.
            try
            {
                var changes = await _timelineService.GetNewPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken)
                    .ConfigureAwait(false);
                return new TimelineSynchroniationChanges(
                    await CreateTimelineSynchronizationStateAsync(changes.Timeline, cancellationToken).ConfigureAwait(false), 
                    changes.Changes);
            }
            catch (DBConcurrencyException)
            {
                return null;
            }
        }

        public async Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            SystemEnvironment homeEnvironment,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken)
        {
            // Only the lock is taken, not the timeline, because the replica does not exist yet.
            using (await LockTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                // Device info is read synchronously through Result with CancellationToken.None, so
                // the method's token does not cancel this read; it describes the machine that
                // creates the replica.
                var currentEnvironment = SystemEnvironment.CreateCurrent(
                    SystemInfo.Current, 
                    _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result);
                // Single throws if no known schema matches both name and version, or if several
                // do, so an unknown schema type stops creation before anything is written.
                var schema = ChangeLogSchemas.All.Single(s => s.Type.Name == schemaType.Name && s.Type.Version == schemaType.Version);
                // With no master sequence the replica starts with no properties; otherwise it gets
                // one property that holds the sequence.
                var properties = lastMasterChangeSequence == null
                    ? new TimelineProperty[0]
                    : new[] { ManicTime.Client.Synchronization.LastMasterChangeSequenceHelper.CreateProperty(lastMasterChangeSequence.Value) };
                // The replica keeps homeEnvironment as its home and records currentEnvironment as
                // the environment that created it.
                var createTimeline = CreateTimeline.Replica(
                    timelineKey,
                    homeEnvironment,
                    0,
                    name,
                    schema,
                    properties,
                    currentEnvironment);
                var timeline = await _timelineService.CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);
                return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
        {
            // Deletion happens under the update lock and records the reason together with the
            // current environment, which is read the same blocking way as above.
            using (await LockTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                var currentEnvironment = SystemEnvironment.CreateCurrent(
                    SystemInfo.Current,
                    _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result);
                await _timelineService.DeleteTimelineAsync(timelineKey, reason, currentEnvironment, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Change[]> PrepareAndGetPrivateChangesAsync(
            string timelineKey,
            ManicTime.Storage.RandomSequence expectedLastChangeId, 
            int maxChangeCount, 
            CancellationToken cancellationToken)
        {
            using (var timelineLock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                // Same check as when importing: private changes are prepared only if the local
                // public log ends where the caller expects.
                if (!Equals(expectedLastChangeId, timelineLock.Timeline?.PublicChangeLog?.CommitedRange?.To))
                {
                    throw new DBConcurrencyException(
                        $"Unexpected last change ID for timeline '{timelineKey}'. " +
                        $"Expected '{expectedLastChangeId}', but was '{timelineLock.Timeline?.GetLastChangeId()}'.");
                }

                // Only the change array is returned; the rest of the service's result is dropped.
                var changes = await _timelineService
                    .PrepareAndGetPrivateChangesAsync(timelineLock.Timeline, maxChangeCount, cancellationToken)
                    .ConfigureAwait(false);
                return changes.Changes;
            }
        }

        /// <summary>
        /// Lock only; disposing the result releases it.
        /// </summary>
        private Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimelineLockTimeout, cancellationToken);
        }

        /// <summary>
        /// Takes the lock and loads the timeline in one step; the returned lock exposes the
        /// Timeline.
        /// </summary>
        private Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, TimelineLockTimeout, cancellationToken);
        }

        /// <summary>
        /// Uses timeline, its Schema and its PublicChangeLog without null checks, so callers must
        /// pass a loaded timeline. A missing environment record leaves DeviceName null but keeps
        /// the timeline's EnvironmentId.
        /// </summary>
        private async Task<TimelineSynchronizationState> CreateTimelineSynchronizationStateAsync(
            Timeline timeline,
            CancellationToken cancellationToken)
        {
            var timelineEnvironmentEntity = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
            var environment = new SystemEnvironment
            {
                EnvironmentId = timeline.EnvironmentId,
                DeviceName = timelineEnvironmentEntity?.Environment?.DeviceName
            };
            // The sixth argument is true when the private log has a committed end, and the last is
            // true when there is no private log at all. A private log with no committed range
            // gives false and false; no private log gives false and true.
            return new TimelineSynchronizationState(
                timeline.TimelineKey,
                timeline.Name,
                environment,
                timeline.Schema.Type,
                timeline.PublicChangeLog.CommitedRange?.To,
                timeline.PrivateChangeLog?.CommitedRange?.To != null,
                timeline.PublicChangeLog.LastGarbageCollectedChangeId,
                timeline.PrivateChangeLog == null);
        }
    }
}
