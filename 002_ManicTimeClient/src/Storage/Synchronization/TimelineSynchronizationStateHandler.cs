/*
 * Settles, before a timeline sync, what the local and remote states are and whether the sync goes
 * ahead, and afterwards whether a failed sync is retried. Both databases are asked for the
 * timeline's state, and a null from either means that side lacks the timeline. The handler then
 * creates a replica, deletes one or fills in a remote state, and returns null when there is
 * nothing to synchronize.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace ManicTime.Client.Storage.Synchronization
{
    /// <summary>
    /// Loads both states of one server timeline. A timeline only the server has gets a local
    /// replica; one only here gets an empty remote state, so that the first push creates it there;
    /// a replica homed elsewhere that the server no longer has is deleted.
    /// </summary>
    public class TimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
    {
        /// <summary>
        /// Conflicts are counted per handler, and since the factory makes one handler per sync,
        /// this caps retries per sync.
        /// </summary>
        private const int MaxConcurrencyRetries = 3;

        private readonly SettingsServerTimeline _serverTimeline;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private int _retries;

        public TimelineSynchronizationStateHandler(SettingsServerTimeline serverTimeline, IDeviceInfoReader deviceInfoReader)
        {
            _serverTimeline = serverTimeline;
            _deviceInfoReader = deviceInfoReader;
        }

        public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken)
        {
            var timelineKey = _serverTimeline.TimelineKey;
            var localState = await local.GetTimelineStateAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            var remoteState = await remote.GetTimelineStateAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // Neither side has the timeline, so there is nothing to sync.
            if (localState == null && remoteState == null)
            {
                return null;
            }

            if (localState == null)
            {
                // The replica copies the server's name, schema and home environment, and records
                // the sequence of the server's last public change, or null if it has none.
                localState = await local.CreateTimelineReplicaAsync(timelineKey, remoteState.TimelineName, remoteState.SchemaType,
                    remoteState.HomeEnvironment, remoteState.LastPublicChangeId?.Sequence, cancellationToken).ConfigureAwait(false);
            }
            else if (remoteState == null)
            {
                var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
                // Deletion needs both conditions: a master copy, or one whose home is this device,
                // is kept and synchronized instead.
                if (!localState.IsMaster && localState.HomeEnvironment.EnvironmentId != deviceInfo.EnvironmentId)
                {
                    await local.DeleteTimelineAsync(timelineKey, "The server no longer has the timeline.", cancellationToken).ConfigureAwait(false);
                    return null;
                }

                // The remote state reuses the local name, home environment and schema and leaves
                // every other field null or false.
                remoteState = new TimelineSynchronizationState(timelineKey, localState.TimelineName, localState.HomeEnvironment,
                    localState.SchemaType, null, false, null, false);
            }

            return new TimelineSynchronizationStates(localState, remoteState);
        }

        public Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken)
        {
            // The counter rises only for concurrency exceptions, so the first three conflicts
            // return true and the fourth returns false; any other exception is never retried.
            return Task.FromResult(exception is DBConcurrencyException && ++_retries <= MaxConcurrencyRetries);
        }
    }
}
