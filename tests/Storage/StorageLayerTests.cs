/*
 * Tests the storage layer built on the SQLite helpers: a document database with optimistic
 * concurrency checked through `RandomSequence` timestamps, a timestamped cache, the timeline
 * change logs, and the timeline lock. `CreateStorageAsync` makes a new database for each test and
 * builds the timeline service on it. `CreateReplicaAsync` creates a replica and imports its first
 * public changes, so later steps start from a log whose ids run 1, 2, 3. Each test walks through a
 * sequence of calls and checks that stale timestamps or ids are refused.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Caching;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Xunit;

namespace Tests.Storage
{
    public class StorageLayerTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// A test document whose `Timestamp` is computed by the database and left out of the stored
        /// data.
        /// </summary>
        public class Note
        {
            public string Id { get; set; }
            public string Text { get; set; }
            public string Timestamp { get; set; }
        }

        /// <summary>
        /// Each call creates a new database file, so tests never see each other's documents or
        /// timelines.
        /// </summary>
        public static async Task<(DocumentDatabase Documents, TimelineService Timelines)> CreateStorageAsync()
        {
            var documents = new DocumentDatabase(new SQLiteDatabaseProvider(), await SQLiteDatabaseTests.CreateDatabaseAsync());
            return (documents, new TimelineService(documents, new TimelineEnvironmentDatabase(documents)));
        }

        public static async Task<Timeline> CreateReplicaAsync(TimelineService timelines, string key, string homeEnvironmentId, params string[] publicChanges)
        {
            // The home environment comes from the caller, while the local environment is always
            // "here". The first schema in `ChangeLogSchemas.All` is used.
            var replica = await timelines.CreateTimelineAsync(CreateTimeline.Replica(key, new SystemEnvironment { EnvironmentId = homeEnvironmentId },
                0, key, ChangeLogSchemas.All[0], new TimelineProperty[0], new SystemEnvironment { EnvironmentId = "here" }), None);
            // The id starts null, and `Next` on null gives sequence 1. Each change then chains
            // from the one before through the assignment inside the lambda, which depends on
            // `ToArray` walking the changes once, in order. For example, three changes get
            // sequences 1, 2 and 3.
            RandomSequence id = null;
            return await timelines.ImportPublicChangesAsync(replica,
                publicChanges.Select(data => new Change(id = id.Next(), data)).ToArray(), TimelinePropertyUpdates.Empty, null, None);
        }

        [Fact]
        public void SequencesFormatParseAndTellDivergedHistories()
        {
            // Calling `Next` on a null reference only works because it is an extension method; an
            // instance method would throw.
            var first = ((RandomSequence)null).Next();
            Assert.Equal(1, first.Sequence);
            // `Format` and `Parse` must round-trip, and parsing null gives null instead of
            // throwing.
            Assert.Equal(first, RandomSequence.Parse(first.Format()));
            Assert.Null(RandomSequence.Parse(null));

            // The same sequence number with a different random part counts as a different id,
            // which is how two histories that split apart are told from each other.
            var diverged = new RandomSequence(first.Sequence, first.Random + 1);
            Assert.NotEqual(first, diverged);
            Assert.Equal(2, first.Next().Sequence);
        }

        [Fact]
        public async Task DocumentsRefuseStaleUpdatesAndDeletes()
        {
            var (documents, _) = await CreateStorageAsync();
            // Each save sets the timestamp to the stored one's `Next`, for example sequence 1 to
            // 2. The timestamp is not serialized, and the metadata callback rebuilds the note with
            // the database's id and timestamp.
            documents.Configure(DocumentConfiguration.Create<Note>()
                .SetId(n => n.Id, false)
                .SetComputedTimestamp(n => n.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(n => n.Timestamp)
                .SetUpdateDocumentMetadata((n, metadata) => new Note { Id = metadata.Id, Text = n.Text, Timestamp = metadata.Timestamp }));

            var created = await documents.CreateAsync(new Note { Id = "a", Text = "a" }, None);
            var updated = await documents.UpdateAsync(new Note { Id = created.Id, Text = "b", Timestamp = created.Timestamp }, None);
            // Created at sequence 1, the note moves to sequence 2 after one update.
            Assert.Equal(2, RandomSequence.Parse(updated.Timestamp).Sequence);
            Assert.Equal("b", (await documents.GetAsync<Note>(DocumentQuery.All.WithIds(created.Id), None)).Single().Text);

            // Updating again with the created copy still carries sequence 1, which the database
            // refuses as stale.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => documents.UpdateAsync(created, None));
            // A stale timestamp makes the delete match no rows and return 0 instead of throwing;
            // the current timestamp deletes the one row.
            Assert.Equal(0, await documents.DeleteAsync<Note>(DocumentQuery.All.WithIds(created.Id).WithTimestamp(created.Timestamp), None));
            Assert.Equal(1, await documents.DeleteAsync<Note>(DocumentQuery.All.WithIds(created.Id).WithTimestamp(updated.Timestamp), None));
        }

        [Fact]
        public void CacheManagerKeepsNewerValuesAndReportsRemovals()
        {
            // Entries are keyed by `Id` and ordered by their parsed timestamp; `n?.Timestamp` lets
            // a null value parse to a null timestamp.
            var cache = new TimestampedValueCacheManager<string, Note>(n => RandomSequence.Parse(n?.Timestamp), n => n.Id);
            // The test expects a timestamp starting with 2 to count as newer than one starting
            // with 1.
            var older = new Note { Id = "a", Timestamp = "1-00000001" };
            var newer = new Note { Id = "a", Timestamp = "2-00000001" };
            // A cache whose list has never been loaded counts as stale.
            Assert.True(cache.IsListStale(TimeSpan.FromHours(1)));

            // Loading a list with one note reports one change and marks the list fresh for the
            // next hour.
            Assert.Single(cache.UpdateList(new Note[0], new[] { newer }));
            Assert.False(cache.IsListStale(TimeSpan.FromHours(1)));
            // An older value for the same key is ignored, reported as null, and the newer value
            // stays.
            Assert.Null(cache.Update("a", older));
            Assert.Same(newer, cache.Values.Single());

            // A null value removes the key, and the change it reports carries that key with a null
            // new value.
            var removed = cache.Update("a", null);
            Assert.Equal("a", removed.Key);
            Assert.Null(removed.NewValue);
            Assert.Empty(cache.Values);

            // A value saved while the list was loading is kept over the loaded one.
            var saved = new Note { Id = "b", Timestamp = "3-00000001" };
            cache.Update("b", saved);
            // The loaded "b" has sequence 2, older than the saved sequence 3, so nothing is
            // reported and the saved value stays.
            Assert.Empty(cache.UpdateList(new Note[0], new[] { new Note { Id = "b", Timestamp = "2-00000001" } }));
            Assert.Same(saved, cache.Values.Single());
        }

        [Fact]
        public async Task PrivateChangesContinueThePublicLogAndGoOnceImported()
        {
            var (documents, timelines) = await CreateStorageAsync();
            var replica = await CreateReplicaAsync(timelines, "t", "home", "p1", "p2");
            // The private changes get ids 7 and 8 here, but these ids are not kept once the
            // changes are prepared.
            replica.PrivateChangeLog = new ChangeLog(new[] { new Change(new RandomSequence(7, 7), "x1"), new Change(new RandomSequence(8, 8), "x2") }, null);
            replica = await documents.UpdateAsync(replica, None);

            // Asking for one change gives x1, renumbered to sequence 3 so that it follows p1 and
            // p2, which hold sequences 1 and 2.
            var prepared = await timelines.PrepareAndGetPrivateChangesAsync(replica, 1, None);
            var change = prepared.Changes.Single();
            Assert.Equal(3, change.ChangeId.Sequence);
            Assert.Equal("x1", change.Data);

            // Importing the prepared change makes it the last public change and removes it from
            // the private log, leaving only x2.
            var imported = await timelines.ImportPublicChangesAsync(prepared.Timeline, prepared.Changes, TimelinePropertyUpdates.Empty, null, None);
            Assert.Equal(change.ChangeId, imported.GetLastChangeId());
            Assert.Equal("x2", imported.PrivateChangeLog.Changes.Single().Data);
        }

        [Fact]
        public async Task NewPublicChangesNeedAnIdThatTheLogHolds()
        {
            var (_, timelines) = await CreateStorageAsync();
            // The three public changes hold sequences 1, 2 and 3.
            var timeline = await CreateReplicaAsync(timelines, "t", "home", "p1", "p2", "p3");
            var first = timeline.PublicChangeLog.Changes[0].ChangeId;

            // Asking for changes after the first one, limited to one, returns only p2.
            var changes = await timelines.GetNewPublicChangesAsync("t", first, 1, None);
            Assert.Equal("p2", changes.Changes.Single().Data);
            // An id with the right sequence but a different random part is not in the log, so the
            // request is refused instead of returning changes from another history.
            await Assert.ThrowsAsync<DBConcurrencyException>(() =>
                timelines.GetNewPublicChangesAsync("t", new RandomSequence(first.Sequence, first.Random + 1), 10, None));
        }

        [Fact]
        public async Task SwitchingMasterAndReplicaRefusesAStaleTimestamp()
        {
            var (documents, timelines) = await CreateStorageAsync();
            var replica = await CreateReplicaAsync(timelines, "t", "here", "p1");
            replica.PrivateChangeLog = new ChangeLog(new[] { new Change(new RandomSequence(5, 5), "x") }, null);
            // This timestamp is taken before `UpdateAsync` moves it forward, so it becomes stale.
            var stale = replica.Timestamp;
            replica = await documents.UpdateAsync(replica, None);

            // The stale timestamp is refused. With the current one, the private change is appended
            // after p1 and the private log is dropped.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => timelines.ChangeTimelineToMasterAsync("t", stale, None));
            await timelines.ChangeTimelineToMasterAsync("t", replica.Timestamp, None);
            var master = await timelines.GetTimelineAsync("t", None);
            Assert.Null(master.PrivateChangeLog);
            Assert.Equal(new[] { "p1", "x" }, master.PublicChangeLog.Changes.Select(c => c.Data));

            // Switching back to replica starts an empty private log.
            await timelines.ChangeTimelineToReplicaAsync("t", master.Timestamp, None);
            Assert.Empty((await timelines.GetTimelineAsync("t", None)).PrivateChangeLog.Changes);
        }

        [Fact]
        public async Task LockNotHadWithinItsTimeoutFails()
        {
            var (_, timelines) = await CreateStorageAsync();
            var locks = new TimelineLockService(timelines);
            // The lock on "t" is held for the whole using block, so a second attempt with a 100 ms
            // timeout throws `TimeoutException`. Once the lock is disposed, the same call
            // succeeds.
            using (await locks.LockAndGetTimelineForUpdateAsync("t", TimeSpan.FromSeconds(1), None))
            {
                await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("t", TimeSpan.FromMilliseconds(100), None));
            }

            (await locks.LockTimelineForUpdateAsync("t", TimeSpan.FromMilliseconds(100), None)).Dispose();
        }
    }
}
