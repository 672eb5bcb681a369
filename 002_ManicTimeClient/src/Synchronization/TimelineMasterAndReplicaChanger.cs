/*
 * Switches this device's timelines between master and replica so they match the server timeline
 * settings. A replica that no server timeline includes becomes a master, and a master that some
 * server timeline includes becomes a replica. CheckTimelinesAsync holds one async lock for the
 * whole pass, so overlapping calls run one after another. Each loop iteration picks one timeline
 * from the cache, locks it, tests it again on the locked copy and changes it. The search then
 * starts over with fresh settings until no timeline qualifies.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.Storage.StorageLocations;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Synchronization
{
    public class TimelineMasterAndReplicaChanger
    {
        /// <summary>
        /// Serializes whole passes of CheckTimelinesAsync across all callers that share this
        /// instance.
        /// </summary>
        private readonly AsyncLock _asyncLock = new AsyncLock();

        private readonly GlobalAppSettings _appSettings;
        private readonly ITimelineCache _timelineCache;
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TimelineMasterAndReplicaChanger(GlobalAppSettings appSettings,
                                               ITimelineCache timelineCache,
                                               ITimelineService timelineService,
                                               TimelineLockService timelineLockService,
                                               IDeviceInfoReader deviceInfoReader)
        {
            _appSettings = appSettings;
            _timelineCache = timelineCache;
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
        }

        public async Task CheckTimelinesAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Device info is awaited synchronously through Result and read once per pass. Only
                // timelines with this environment id are ever changed.
                var deviceEnvironmentId = _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result.EnvironmentId;

                while (true)
                {
                    // Settings are read again on every iteration, so a change made mid-pass is
                    // picked up by the next search. With no server configured the array is empty,
                    // which makes every replica on this device a candidate for master.
                    var serverTimelines = _appSettings.GetSnapshot().GetServer()?.Timelines ?? new SettingsServerTimeline[0];

                    var masterReplicaTimeline = _timelineCache.Timelines
                                                              .FirstOrDefault(t => ShouldChangeToMaster(t,
                                                                                                        deviceEnvironmentId,
                                                                                                        serverTimelines));
                    // Changes to master are handled first, and the replica search runs only when
                    // no master candidate exists, so each iteration works on exactly one timeline.
                    var replicaMasterTimeline = masterReplicaTimeline == null
                                                    ? _timelineCache.Timelines
                                                                    .FirstOrDefault(t => ShouldChangeToReplica(t,
                                                                                                               deviceEnvironmentId,
                                                                                                               serverTimelines))
                                                    : null;

                    if (masterReplicaTimeline == null && replicaMasterTimeline == null)
                    {
                        return;
                    }

                    // Waits up to 5 seconds for the timeline's lock. The conditions are then
                    // tested again on the locked copy, because the cached one may have changed in
                    // between.
                    using (var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync((masterReplicaTimeline ?? replicaMasterTimeline).TimelineKey,
                                                                                                          TimeSpan.FromSeconds(5),
                                                                                                          cancellationToken).ConfigureAwait(false))
                    {
                        if (ShouldChangeToMaster(timelineLock.Timeline, deviceEnvironmentId, serverTimelines))
                        {
                            await _timelineService.ChangeTimelineToMasterAsync(timelineLock.Timeline.TimelineKey,
                                                                               timelineLock.Timeline.Timestamp,
                                                                               cancellationToken)
                                                  .ConfigureAwait(false);
                            // Restarts the search with fresh settings and cache instead of also
                            // testing the replica condition.
                            continue;
                        }

                        // If neither test holds any more, nothing changes and the loop simply
                        // searches again.
                        if (ShouldChangeToReplica(timelineLock.Timeline, deviceEnvironmentId, serverTimelines))
                        {
                            await _timelineService.ChangeTimelineToReplicaAsync(timelineLock.Timeline.TimelineKey,
                                                                                timelineLock.Timeline.Timestamp,
                                                                                cancellationToken)
                                                  .ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True for a timeline of this device's environment that is a replica (non-null
        /// PrivateChangeLog) and that no server timeline includes under the device home.
        /// </summary>
        private bool ShouldChangeToMaster(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
        {
            return timeline.EnvironmentId == deviceEnvironmentId &&
                   timeline.PrivateChangeLog != null &&
                   !serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
        }

        /// <summary>
        /// The mirror of ShouldChangeToMaster: true for a non-replica timeline of this device's
        /// environment that at least one server timeline includes under the device home.
        /// </summary>
        private bool ShouldChangeToReplica(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
        {
            return timeline.EnvironmentId == deviceEnvironmentId &&
                   timeline.PrivateChangeLog == null &&
                   serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
        }
    }
}
