/*
 * Runs the whole back end, as Program.StartAsync builds it, against the server that IClassFixture
 * shares across this class. Each test starts a TestBackEnd from a settings JSON and resolves
 * services from its container to watch what it does. Syncs and cache updates happen in the
 * background, so results are polled with WaitUntil instead of awaited. Rewriting the settings file
 * partway through a test changes the server, its timelines or their home while the back end keeps
 * running. The server keeps its timelines for the life of the class, so each test uses a timeline
 * key of its own.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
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
using Shared.Storage.Caching;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests.Client
{
    public class BackEndTests : IClassFixture<TestServer>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly TestServer _server;

        public BackEndTests(TestServer server)
        {
            _server = server;
        }

        [Fact]
        public async Task StartSyncsEachServerTimelineThenOnScheduleAndOnStop()
        {
            // Puts p1 on the server before the back end starts, under home environment
            // "elsewhere". The expected last change id is null because the server has no such
            // timeline yet, and no lock key is given.
            var remote = new WebRemoteTimelineSynchronizationDatabase(new SettingsServer { Url = _server.Url }, new ServerHttpClientFactory());
            await remote.AddPublicChangesAsync("started", ChangeLogSchemas.All[0].Type, "elsewhere", null,
                new[] { new Change(new RandomSequence(1, 1), "p1") }, null, None);

            // The settings list "started" with home "Server". With quickExit false, the test
            // expects Stop to run one more sync.
            var settings = TestBackEnd.Settings(_server.Url, TestBackEnd.Timeline("started", "Server"), quickExit: false);
            using (var backEnd = await TestBackEnd.StartAsync(settings))
            {
                // Start must have created the SQLite file at the path the provider derives from
                // the connection string.
                Assert.True(File.Exists(backEnd.Container.Resolve<Shared.Storage.SQLite.ISQLiteDatabaseProvider>().GetDatabasePath(backEnd.ConnectionString)));
                var events = new ConcurrentQueue<TimelineStatusChangeType>();
                backEnd.Container.Resolve<ServerSynchronizationService>().Observe().Subscribe(e => events.Enqueue(e.ChangeType));

                // The sync at start of the one listed timeline gives exactly one Started and one
                // Completed event. Ten seconds are allowed because it runs in the background.
                TestBackEnd.WaitUntil(() => events.Count == 2, 10);
                Assert.Equal(new[] { TimelineStatusChangeType.Started, TimelineStatusChangeType.Completed }, events);
                var replica = await backEnd.Container.Resolve<ITimelineService>().GetTimelineAsync("started", None);
                Assert.Equal("p1", replica.PublicChangeLog.Changes.Single().Data);

                // The settings give a SyncInterval of 600 seconds, so scheduling server "s" every
                // second is what brings events three and four within the wait.
                backEnd.Container.Resolve<ServerSynchronizationScheduler>().Schedule("s", TimeSpan.FromSeconds(1));
                TestBackEnd.WaitUntil(() => events.Count == 4, 5);

                // Stopping the startup services must bring a last Started and Completed pair,
                // which makes six events in all.
                backEnd.Stop();
                TestBackEnd.WaitUntil(() => events.Count == 6, 5);
                Assert.Equal(TimelineStatusChangeType.Completed, events.Last());
            }
        }

        [Fact]
        public async Task SettingsDecideWhetherThisInstallationsTimelineIsMasterOrReplica()
        {
            using (var backEnd = await TestBackEnd.StartAsync(TestBackEnd.Settings(_server.Url)))
            {
                var timelines = backEnd.Container.Resolve<ITimelineService>();
                var deviceId = (await backEnd.Container.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(None)).EnvironmentId;
                // Builds "own" as a replica under this installation's device id, then turns it
                // into a master before any settings name it.
                var timeline = await Tests.Storage.StorageLayerTests.CreateReplicaAsync((TimelineService)timelines, "own", deviceId, "p1");
                await timelines.ChangeTimelineToMasterAsync("own", timeline.Timestamp, None);

                // Once the settings name "own" with home "Device", the back end rereads the file
                // and gives the timeline a private change log. A private change log is what makes
                // a timeline a replica, as LastMasterChangeSequenceIsAReplicaProperty shows.
                File.WriteAllText(backEnd.SettingsPath, TestBackEnd.Settings(_server.Url, TestBackEnd.Timeline("own", "Device")));
                TestBackEnd.WaitUntil(() => timelines.GetTimelineAsync("own", None).Result.PrivateChangeLog != null);

                timeline = await timelines.GetTimelineAsync("own", None);
                // Puts a private change x1 on the replica by writing the document directly.
                timeline.PrivateChangeLog = new ChangeLog(new[] { new Change(new RandomSequence(5, 5), "x1") }, null);
                await backEnd.Container.Resolve<DocumentDatabase>().UpdateAsync(timeline, None);
                // With the server removed from the settings, the timeline becomes a master again:
                // its private log goes, and x1 now follows p1 in the public log, so the private
                // change is kept.
                File.WriteAllText(backEnd.SettingsPath, TestBackEnd.Settings(null));
                TestBackEnd.WaitUntil(() => timelines.GetTimelineAsync("own", None).Result.PrivateChangeLog == null);
                Assert.Equal(new[] { "p1", "x1" }, (await timelines.GetTimelineAsync("own", None)).PublicChangeLog.Changes.Select(c => c.Data));
            }
        }

        [Fact]
        public async Task TagCombinationListFollowsTheServer()
        {
            using (var backEnd = await TestBackEnd.StartAsync(TestBackEnd.Settings(_server.Url)))
            {
                // Records every update of the cache. Its count is the number of syncs that changed
                // the list.
                var cached = new ConcurrentQueue<CachedValueUpdated<int, TagCombinationList>>();
                backEnd.Container.Resolve<IObservable<CachedValueUpdated<int, TagCombinationList>>>().Subscribe(cached.Enqueue);
                var scheduler = backEnd.Container.Resolve<ServerTagCombinationListSynchronizationScheduler>();
                var cache = backEnd.Container.Resolve<TagCombinationListCache>();

                // A run that has just ended may still be handed back, so the sync is asked for until it shows.
                Func<int, Func<bool>> synchronizedTo = count => () =>
                {
                    scheduler.SynchronizeNowAsync(false).Wait();
                    return cached.Count == count;
                };
                TestBackEnd.WaitUntil(synchronizedTo(1));
                // The file's one line "Work, Client A" must come back as one combination of two
                // tags.
                Assert.Equal(new[] { "Work", "Client A" }, cache.TagCombinationLists.Single().TagCombinations.Single().Tags);

                // New file content gives a new hash and so a new ETag. The server then sends the
                // list instead of 304, and the cache gets a second update with two combinations.
                File.WriteAllText(_server.TagCombinationsFile, "Home\nWork, Client A\n");
                TestBackEnd.WaitUntil(synchronizedTo(2));
                Assert.Equal(2, cache.TagCombinationLists.Single().TagCombinations.Length);

                // With no server, the third update carries a null list, and the stored lists are
                // deleted.
                File.WriteAllText(backEnd.SettingsPath, TestBackEnd.Settings(null));
                TestBackEnd.WaitUntil(synchronizedTo(3));
                Assert.Null(cached.Last().NewValue);
                Assert.Empty(await backEnd.Container.Resolve<ITagCombinationListDatabase>().GetAllTagCombinationListsAsync(None));
            }
        }
    }
}
