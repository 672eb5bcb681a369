using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Keeps each timeline, with its change logs, as one document. Every save is an optimistic
    /// update on the timeline's timestamp.
    /// </summary>
    public class TimelineService : ITimelineService, ITimelineCache
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public TimelineService(DocumentDatabase documentDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _documentDatabase = documentDatabase;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _documentDatabase.Configure(
                DocumentConfiguration.Create<Timeline>()
                    .SetDocumentType("Timeline")
                    .SetId(t => t.TimelineKey, false)
                    .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(t => t.Timestamp)
                    .SetUpdateDocumentMetadata((t, metadata) =>
                    {
                        t.Timestamp = metadata.Timestamp;
                        return t;
                    }));
        }

        /// <summary>
        /// Read from the database, so that timelines written there by others show too.
        /// </summary>
        public Timeline[] Timelines => _documentDatabase.GetAsync<Timeline>(DocumentQuery.All, CancellationToken.None).GetAwaiter().GetResult();

        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return (await _documentDatabase.GetAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false))
                .SingleOrDefault();
        }

        public async Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken)
        {
            await SaveEnvironmentsAsync(cancellationToken, createTimeline.HomeEnvironment, createTimeline.CurrentEnvironment).ConfigureAwait(false);
            var timeline = new Timeline
            {
                TimelineKey = createTimeline.TimelineKey,
                Name = createTimeline.Name,
                EnvironmentId = createTimeline.HomeEnvironment.EnvironmentId,
                Schema = createTimeline.Schema,
                Properties = createTimeline.Properties.ToDictionary(p => p.Name),
                PrivateChangeLog = ChangeLog.Empty
            };
            return await _documentDatabase.CreateAsync(timeline, cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken)
        {
            await SaveEnvironmentsAsync(cancellationToken, environment).ConfigureAwait(false);
            await _documentDatabase.DeleteAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);
        }

        public async Task<Timeline> ImportPublicChangesAsync(Timeline timeline, Change[] changes, TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment, CancellationToken cancellationToken)
        {
            await SaveEnvironmentsAsync(cancellationToken, environment).ConfigureAwait(false);
            var updated = timeline.Copy();
            updated.PublicChangeLog = timeline.PublicChangeLog.Append(changes);
            updated.PrivateChangeLog = timeline.PrivateChangeLog?.Without(changes.Select(c => c.ChangeId).ToArray());
            propertyUpdates.ApplyTo(updated.Properties);
            return await _documentDatabase.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
                           ?? throw new TimelineNotFoundException(timelineKey);
            var changes = timeline.PublicChangeLog.Changes;
            var start = afterChangeId == null ? 0 : Array.FindIndex(changes, c => c.ChangeId.Equals(afterChangeId)) + 1;
            if (start == 0 && afterChangeId != null)
            {
                throw new DBConcurrencyException($"Change '{afterChangeId}' is not in the public change log of timeline '{timelineKey}'.");
            }

            return new TimelineChanges(timeline, changes.Skip(start).Take(maxChangeCount).ToArray());
        }

        public async Task<TimelineChanges> PrepareAndGetPrivateChangesAsync(Timeline timeline, int maxChangeCount, CancellationToken cancellationToken)
        {
            var privateChanges = timeline.PrivateChangeLog.Changes;
            var prepared = ContinuePublicLog(timeline, privateChanges.Take(maxChangeCount));
            var updated = timeline.Copy();
            updated.PrivateChangeLog = new ChangeLog(prepared.Concat(privateChanges.Skip(prepared.Length)).ToArray(),
                timeline.PrivateChangeLog.LastGarbageCollectedChangeId);
            return new TimelineChanges(await _documentDatabase.UpdateAsync(updated, cancellationToken).ConfigureAwait(false), prepared);
        }

        public Task ChangeTimelineToMasterAsync(string timelineKey, string timestamp, CancellationToken cancellationToken)
        {
            return ChangeAsync(timelineKey, timestamp, timeline =>
            {
                timeline.PublicChangeLog = timeline.PublicChangeLog.Append(ContinuePublicLog(timeline, timeline.PrivateChangeLog.Changes));
                timeline.PrivateChangeLog = null;
            }, cancellationToken);
        }

        public Task ChangeTimelineToReplicaAsync(string timelineKey, string timestamp, CancellationToken cancellationToken)
        {
            return ChangeAsync(timelineKey, timestamp, timeline => timeline.PrivateChangeLog = ChangeLog.Empty, cancellationToken);
        }

        private async Task ChangeAsync(string timelineKey, string timestamp, Action<Timeline> change, CancellationToken cancellationToken)
        {
            var timeline = (await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
                            ?? throw new TimelineNotFoundException(timelineKey)).Copy();
            // Saved as if read at the given timestamp, so that a timeline saved since is refused.
            timeline.Timestamp = timestamp;
            change(timeline);
            await _documentDatabase.UpdateAsync(timeline, cancellationToken).ConfigureAwait(false);
        }

        private static Change[] ContinuePublicLog(Timeline timeline, IEnumerable<Change> changes)
        {
            var changeId = timeline.PublicChangeLog.CommitedRange?.To;
            return changes.Select(c => new Change(changeId = changeId.Next(), c.Data)).ToArray();
        }

        private async Task SaveEnvironmentsAsync(CancellationToken cancellationToken, params SystemEnvironment[] environments)
        {
            foreach (var environment in environments.Where(e => e?.EnvironmentId != null))
            {
                await _timelineEnvironmentDatabase.SaveAsync(environment, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
