using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines.Diagnostics
{
    /// <summary>
    /// The environments that timelines came from, so that an environment id can be shown with its
    /// device name.
    /// </summary>
    public class TimelineEnvironmentDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly AsyncLock _saveLock = new AsyncLock();

        public TimelineEnvironmentDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TimelineEnvironmentEntity>()
                    .SetDocumentType("TimelineEnvironment")
                    .SetId(e => e.Environment.EnvironmentId, false)
                    .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(e => e.Timestamp)
                    .SetUpdateDocumentMetadata((e, metadata) =>
                    {
                        e.Timestamp = metadata.Timestamp;
                        return e;
                    }));
        }

        public async Task<TimelineEnvironmentEntity> GetAsync(string environmentId, CancellationToken cancellationToken)
        {
            return (await _documentDatabase
                    .GetAsync<TimelineEnvironmentEntity>(DocumentQuery.All.WithIds(environmentId), cancellationToken)
                    .ConfigureAwait(false))
                .SingleOrDefault();
        }

        /// <summary>
        /// Keeps the last known device name of the environment.
        /// </summary>
        public async Task SaveAsync(SystemEnvironment environment, CancellationToken cancellationToken)
        {
            using (await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var existing = await GetAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false);
                if (existing == null)
                {
                    await _documentDatabase.CreateAsync(new TimelineEnvironmentEntity { Environment = environment }, cancellationToken)
                        .ConfigureAwait(false);
                }
                else if (environment.DeviceName != null && environment.DeviceName != existing.Environment.DeviceName)
                {
                    existing.Environment = environment;
                    await _documentDatabase.UpdateAsync(existing, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
