/*
 * Tests timeline sync between separate local installations through the shared server, and the back
 * end's server sync and tag combination services. Each CreateLocalAsync builds fresh storage, so
 * two Local objects act as two installations that share one timeline only through the server.
 * SyncAsync runs one sync with the class's remote and a state handler for the key, unless a test
 * passes its own. CollectingRemote and StatesReadBefore each replace one side so that a history
 * appears garbage-collected between reading state and moving changes. The server lives for the
 * whole class, so each test uses keys of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Tests.Storage;
using Xunit;

namespace Tests.Client
{
    public class SynchronizationTests : IClassFixture<TestServer>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly TestServer _server;
        /// <summary>
        /// One client to the class's server, used by the tests directly and by SyncAsync when no
        /// remote is given.
        /// </summary>
        private readonly WebRemoteTimelineSynchronizationDatabase _remote;

        public SynchronizationTests(TestServer server)
        {
            _server = server;
            _remote = new WebRemoteTimelineSynchronizationDatabase(new SettingsServer { Url = server.Url }, new ServerHttpClientFactory());
        }

        /// <summary>
        /// Wires one installation's storage together in the way the sync database needs.
        /// </summary>
        private class Local
        {
            public DocumentDatabase Documents;
            public TimelineService Timelines;
            public DeviceInfoReader Device;
            public LocalTimelineSynchronizationDatabase Database;
            /// <summary>
            /// Blocks on the async device reader and takes its environment id.
            /// </summary>
            public string DeviceId => Device.GetDeviceInfoAsync(None).Result.EnvironmentId;
        }

        /// <summary>
        /// Builds new storage through StorageLayerTests on every call, so installations share
        /// nothing locally.
        /// </summary>
        private static async Task<Local> CreateLocalAsync()
        {
            var (documents, timelines) = await StorageLayerTests.CreateStorageAsync();
            var device = new DeviceInfoReader(documents);
            return new Local
            {
                Documents = documents,
                Timelines = timelines,
                Device = device,
                Database = new LocalTimelineSynchronizationDatabase(timelines, new TimelineLockService(timelines), device, new TimelineEnvironmentDatabase(documents))
            };
        }

        /// <summary>
        /// The defaults are the Downstream direction, the shared remote, and a
        /// TimelineSynchronizationStateHandler built from a settings timeline that has only the
        /// key. Tests pass a remote or handler to change what one side reports.
        /// </summary>
        private Task SyncAsync(Local local, string key, TimelineSynchronizationDirection direction = TimelineSynchronizationDirection.Downstream,
            IRemoteTimelineSynchronizationDatabase remote = null, ITimelineSynchronizationStateHandler handler = null)
        {
            return new TimelineSynchronizationService().SynchronizeAsync(remote ?? _remote, local.Database,
                handler ?? new TimelineSynchronizationStateHandler(new SettingsServerTimeline { TimelineKey = key }, local.Device),
                direction, 100, false, null, None);
        }

        /// <summary>
        /// The server as it is when it collects its history up to its last change while the new
        /// changes are fetched.
        /// </summary>
        private class CollectingRemote : IRemoteTimelineSynchronizationDatabase
        {
            private readonly IRemoteTimelineSynchronizationDatabase _remote;

            public CollectingRemote(IRemoteTimelineSynchronizationDatabase remote)
            {
                _remote = remote;
            }

            public Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
            {
                return _remote.GetTimelineStateAsync(timelineKey, cancellationToken);
            }

            public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId,
                int maxChangeCount, CancellationToken cancellationToken)
            {
                // Fetches the real changes, then rebuilds the state with its seventh argument, the
                // last garbage-collected id, set to the last public change id. For example, a
                // server holding p1 to p3 reports itself collected up to p3 while handing back the
                // changes after p1.
                var fetched = await _remote.GetNewPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken);
                var s = fetched.TimelineSynchronizationState;
                return new TimelineSynchroniationChanges(new TimelineSynchronizationState(s.TimelineKey, s.TimelineName, s.HomeEnvironment,
                    s.SchemaType, s.LastPublicChangeId, s.PrivateChangesExist, s.LastPublicChangeId, s.IsMaster), fetched.Changes);
            }

            public Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType,
                string homeEnvironmentId, RandomSequence expectedLastChangeId, Change[] changes, string lockKey, CancellationToken cancellationToken)
            {
                // Both push methods throw, so this remote can only serve runs that just pull. A
                // run that tried to push would fail with NotSupportedException.
                throw new NotSupportedException();
            }

            public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// States read earlier, handed to the sync as if they were read now.
        /// </summary>
        private class StatesReadBefore : ITimelineSynchronizationStateHandler
        {
            private readonly TimelineSynchronizationStates _states;

            public StatesReadBefore(TimelineSynchronizationStates states)
            {
                _states = states;
            }

            public Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local,
                IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken)
            {
                // Hands back the same states object on every call, so the run acts on what was
                // true when the states were read, not on the present.
                return Task.FromResult(_states);
            }

            public Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local,
                IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken)
            {
                // Returns false for every exception, and the test expects that error to come out
                // of SyncAsync.
                return Task.FromResult(false);
            }
        }

        [Fact]
        public async Task SyncPushesPublishesPrivateChangesAndPulls()
        {
            var home = await CreateLocalAsync();
            // Replica "pushed" is owned by home's device and has public changes p1 and p2. The
            // private change x1 is added and saved after it.
            var replica = await StorageLayerTests.CreateReplicaAsync(home.Timelines, "pushed", home.DeviceId, "p1", "p2");
            replica.PrivateChangeLog = new ChangeLog(new[] { new Change(new RandomSequence(9, 9), "x1") }, null);
            await home.Documents.UpdateAsync(replica, None);

            // One run both publishes and pushes: the server must end with p1, p2 and then x1, and
            // home's private log must end empty.
            await SyncAsync(home, "pushed");

            // A null after-id reads from the start of the timeline, up to ten changes.
            var onServer = await _remote.GetNewPublicChangesAsync("pushed", null, 10, None);
            Assert.Equal(new[] { "p1", "p2", "x1" }, onServer.Changes.Select(c => c.Data));
            Assert.Empty((await home.Timelines.GetTimelineAsync("pushed", None)).PrivateChangeLog.Changes);

            var other = await CreateLocalAsync();
            // An installation with no copy pulls the timeline. It must take home's environment id
            // from the server and end at the server's last change id.
            await SyncAsync(other, "pushed");

            var pulled = await other.Timelines.GetTimelineAsync("pushed", None);
            Assert.Equal(home.DeviceId, pulled.EnvironmentId);
            Assert.Equal(new[] { "p1", "p2", "x1" }, pulled.PublicChangeLog.Changes.Select(c => c.Data));
            Assert.Equal(onServer.TimelineSynchronizationState.LastPublicChangeId, pulled.GetLastChangeId());
        }

        [Fact]
        public async Task SyncRefusesAnotherEnvironmentADivergedOrCollectedHistoryAndAMasterPulling()
        {
            var home = await CreateLocalAsync();
            await StorageLayerTests.CreateReplicaAsync(home.Timelines, "refused", home.DeviceId, "p1");
            // Publishes "refused" with p1, so the server holds it under home's device id.
            await SyncAsync(home, "refused");

            var elsewhere = await CreateLocalAsync();
            // Same key, but under environment "another", which does not match the server's home
            // environment.
            await StorageLayerTests.CreateReplicaAsync(elsewhere.Timelines, "refused", "another", "p1");
            await Assert.ThrowsAsync<InvalidRemoteTimelineEnvironmentException>(() => SyncAsync(elsewhere, "refused"));

            var diverged = await CreateLocalAsync();
            // Same environment, but a history of its own that begins with q1 where the server has
            // p1.
            await StorageLayerTests.CreateReplicaAsync(diverged.Timelines, "refused", home.DeviceId, "q1");
            await Assert.ThrowsAsync<TimelineSynchronizationException>(() => SyncAsync(diverged, "refused"));

            var collected = await home.Timelines.GetTimelineAsync("refused", None);
            // p2 is the id after local p1 and p3 the one after p2. The log keeps all three
            // changes, but gets p2 as its last garbage-collected id while the server still ends at
            // p1. The run must refuse with a message that mentions garbage.
            var p2 = collected.GetLastChangeId().Next();
            collected.PublicChangeLog = new ChangeLog(
                collected.PublicChangeLog.Append(new[] { new Change(p2, "p2"), new Change(p2.Next(), "p3") }).Changes, p2);
            await home.Documents.UpdateAsync(collected, None);
            var collectedError = await Assert.ThrowsAsync<TimelineSynchronizationException>(() => SyncAsync(home, "refused"));
            Assert.Contains("garbage", collectedError.Message);

            var master = await home.Timelines.GetTimelineAsync("refused", None);
            // Once it is a master, the timeline must not be synced this way, and the error must
            // mention replica.
            await home.Timelines.ChangeTimelineToMasterAsync("refused", master.Timestamp, None);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SyncAsync(home, "refused"));
            Assert.Contains("replica", error.Message);
        }

        [Fact]
        public async Task SyncRefusesAHistoryCollectedWhileItsChangesAreRead()
        {
            var home = await CreateLocalAsync();
            // Appends p2 and p3 after the local last change and returns p3's id. If the last id is
            // x, p2 gets x.Next() and p3 gets x.Next().Next().
            async Task<RandomSequence> AppendTwoChangesAsync(string key)
            {
                var timeline = await home.Timelines.GetTimelineAsync(key, None);
                var next = timeline.GetLastChangeId().Next();
                timeline.PublicChangeLog = timeline.PublicChangeLog.Append(new[] { new Change(next, "p2"), new Change(next.Next(), "p3") });
                await home.Documents.UpdateAsync(timeline, None);
                return next.Next();
            }

            await StorageLayerTests.CreateReplicaAsync(home.Timelines, "collecting", home.DeviceId, "p1");
            await SyncAsync(home, "collecting");
            var behind = await CreateLocalAsync();
            // Home publishes p1 and behind pulls it, so both end at p1.
            await SyncAsync(behind, "collecting");
            await AppendTwoChangesAsync("collecting");
            // The server now ends at p3 while behind still ends at p1.
            await SyncAsync(home, "collecting");
            // Through CollectingRemote the server claims its history is collected up to p3, past
            // behind's p1. The pull must fail with "Remote last garbage", and behind must still
            // hold only p1, so the failed run leaves nothing behind.
            var pullError = await Assert.ThrowsAsync<TimelineSynchronizationException>(
                () => SyncAsync(behind, "collecting", remote: new CollectingRemote(_remote)));
            Assert.Contains("Remote last garbage", pullError.Message);
            Assert.Single((await behind.Timelines.GetTimelineAsync("collecting", None)).PublicChangeLog.Changes);

            await StorageLayerTests.CreateReplicaAsync(home.Timelines, "pushing", home.DeviceId, "p1");
            await SyncAsync(home, "pushing");
            var last = await AppendTwoChangesAsync("pushing");
            // The states are read now, while nothing is collected: the server is at p1 and the
            // local copy at p3.
            var statesBefore = await new TimelineSynchronizationStateHandler(new SettingsServerTimeline { TimelineKey = "pushing" }, home.Device)
                .InitializeStatesAsync(home.Database, _remote, None);
            var collected = await home.Timelines.GetTimelineAsync("pushing", None);
            // After the states were read, the local log is marked as collected up to p3. The run
            // that uses the old states must catch this on the local side with "Local last
            // garbage", and the server must still hold only p1.
            collected.PublicChangeLog = new ChangeLog(collected.PublicChangeLog.Changes, last);
            await home.Documents.UpdateAsync(collected, None);
            var pushError = await Assert.ThrowsAsync<TimelineSynchronizationException>(
                () => SyncAsync(home, "pushing", handler: new StatesReadBefore(statesBefore)));
            Assert.Contains("Local last garbage", pushError.Message);
            Assert.Single((await _remote.GetNewPublicChangesAsync("pushing", null, 10, None)).Changes);
        }

        [Fact]
        public async Task ServerSyncReportsEachTimeline()
        {
            var home = await CreateLocalAsync();
            await StorageLayerTests.CreateReplicaAsync(home.Timelines, "reported", home.DeviceId, "p1");
            await SyncAsync(home, "reported");

            using (var backEnd = await TestBackEnd.StartAsync(TestBackEnd.Settings(null)))
            {
                var service = backEnd.Container.Resolve<ServerSynchronizationService>();
                var events = new ConcurrentQueue<string>();
                // Each event becomes key, change type and base exception type. Trim removes the
                // trailing space when there is no exception, for example "reported Started".
                service.Observe().Subscribe(e => events.Enqueue($"{e.Timeline.TimelineKey} {e.ChangeType} {e.Exception?.GetBaseException().GetType().Name}".Trim()));
                var timelines = new[] { new SettingsServerTimeline { TimelineKey = "reported" } };

                // Server "a" is the class's server, so this run must pull "reported" into the back
                // end's own storage.
                await service.SynchronizeAsync(new SettingsServer { Id = "a", Url = _server.Url, Timelines = timelines });
                await service.WaitForSynchronizationToCompleteAsync(None);
                TestBackEnd.WaitUntil(() => events.Count == 2);
                Assert.Equal(new[] { "reported Started", "reported Completed" }, events);
                Assert.NotNull(await backEnd.Container.Resolve<ITimelineService>().GetTimelineAsync("reported", None));

                // Server "b" is port 1 on loopback, where the test expects nothing to listen. It
                // must report Started and then ErrorOccured, with HttpRequestException as the base
                // exception.
                await service.SynchronizeAsync(new SettingsServer { Id = "b", Url = "http://127.0.0.1:1/", Timelines = timelines });
                TestBackEnd.WaitUntil(() => events.Count == 4);
                Assert.Equal(new[] { "reported Started", "reported ErrorOccured HttpRequestException" }, events.Skip(2));
            }

            // This service is built outside the back end with a factory whose first delegate
            // throws. The test expects the wait to end even though starting the sync fails, and
            // the token limits that wait to five seconds.
            var failingToStart = new ServerSynchronizationService(
                new TimelineSynchronizationFactory(() => throw new InvalidOperationException(), s => _remote, null), new TimelineSynchronizationService());
            await failingToStart.SynchronizeAsync(new SettingsServer { Id = "c", Url = _server.Url, Timelines = new[] { new SettingsServerTimeline() } });
            await failingToStart.WaitForSynchronizationToCompleteAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        }

        [Fact]
        public async Task TagCombinationListIsAskedForWithTheQuotedCacheTimestamp()
        {
            using (var backEnd = await TestBackEnd.StartAsync(TestBackEnd.Settings(_server.Url)))
            {
                var service = backEnd.Container.Resolve<ServerTagCombinationListService>();
                // A null value asks for the list with nothing cached. The list must hold the
                // file's single line as written.
                var list = await service.GetTagCombinationListFromServerAsync(null, None);
                Assert.Equal(new[] { "Work, Client A" }, list.TagCombinations);

                // The server matches If-None-Match against the hash in quotes. Getting the
                // NoChanges instance back for the bare value therefore shows that the service
                // quotes it before sending.
                Assert.Same(ServerTagCombinationList.NoChanges, await service.GetTagCombinationListFromServerAsync(list.ETag.Trim('"'), None));
            }
        }

        [Fact]
        public void LastMasterChangeSequenceIsAReplicaProperty()
        {
            var master = new Timeline();
            // A master, which has no private change log, cannot hold this property and throws.
            Assert.Throws<InvalidOperationException>(() => master.UpdateLastMasterChangeSequence(3));

            // An empty private change log is enough to make the timeline a replica. The update
            // returns the timeline, so the calls can be chained.
            var replica = new Timeline { PrivateChangeLog = ChangeLog.Empty }.UpdateLastMasterChangeSequence(3);
            Assert.Equal(3, replica.GetLastMasterChangeSequence());
            Assert.Null(replica.UpdateLastMasterChangeSequence(null).GetLastMasterChangeSequence());
            var properties = replica.Copy().Properties;
            // The test expects a null update applied to the copied properties to leave no entry at
            // all, not a key with a null value.
            TimelinePropertyUpdates.Empty.UpdateLastMasterChangeSequence(null).ApplyTo(properties);
            Assert.Empty(properties);
        }
    }
}
