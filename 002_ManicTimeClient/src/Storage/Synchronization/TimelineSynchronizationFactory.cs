/*
 * Gives the synchronization code, for each server timeline, a local database, a remote database
 * and a state handler. The databases come from factory delegates that Autofac supplies, so their
 * lifetime follows the container's registrations.
 */
using System;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace ManicTime.Client.Storage.Synchronization
{
    /// <summary>
    /// Hands out the local and remote databases as the container registers them, and a state
    /// handler for each sync.
    /// </summary>
    public class TimelineSynchronizationFactory
    {
        private readonly Func<ILocalTimelineSynchronizationDatabase> _createLocal;
        private readonly Func<SettingsServer, IRemoteTimelineSynchronizationDatabase> _createRemote;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TimelineSynchronizationFactory(Func<ILocalTimelineSynchronizationDatabase> createLocal,
            Func<SettingsServer, IRemoteTimelineSynchronizationDatabase> createRemote, IDeviceInfoReader deviceInfoReader)
        {
            _createLocal = createLocal;
            _createRemote = createRemote;
            _deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// The timeline argument is not used; every timeline gets whatever the local delegate
        /// resolves.
        /// </summary>
        public ILocalTimelineSynchronizationDatabase CreateLocal(SettingsServerTimeline serverTimeline)
        {
            return _createLocal();
        }

        /// <summary>
        /// Only the server is passed on, so remote databases differ by server, not by timeline.
        /// </summary>
        public IRemoteTimelineSynchronizationDatabase CreateRemote(SettingsServer server, SettingsServerTimeline serverTimeline)
        {
            return _createRemote(server);
        }

        public ITimelineSynchronizationStateHandler CreateHandler(SettingsServer server, SettingsServerTimeline serverTimeline)
        {
            // A new handler is made on every call, so its concurrency retry count starts at zero
            // for each sync.
            return new TimelineSynchronizationStateHandler(serverTimeline, _deviceInfoReader);
        }
    }
}
