/*
 * The local side of timeline synchronization: reading a timeline's state, taking in public
 * changes, handing out new public and private changes, and creating or deleting local replicas.
 * Changes are addressed by RandomSequence ids, and every call is asynchronous and cancellable.
 */
namespace ManicTime.Client
{
    using Oblatix.ManicTime.Shared.SystemInformation;
    using Shared.Storage.Timelines.ChangeLogs;
    using Shared.Storage.Timelines.ChangeLogs.Schema;
    using System.Threading;
    using System.Threading.Tasks;

    public interface ILocalTimelineSynchronizationDatabase
    {
        Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ManicTime.Storage.RandomSequence expectedLastChangeId,
            Change[] changes, int? lastMasterChangeSequence, CancellationToken cancellationToken);

        Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, ManicTime.Storage.RandomSequence afterChangeId,
            int maxChangeCount, CancellationToken cancellationToken);

        /// <summary>
        /// The state handler calls this when the server has a timeline this database lacks, passing
        /// the server's name, schema, home environment and last public change sequence.
        /// </summary>
        Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(string timelineKey, string name, ChangeLogSchemaType schemaType,
            SystemEnvironment homeEnvironment, int? lastMasterChangeSequence, CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken);

        Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, ManicTime.Storage.RandomSequence expectedLastChangeId,
            int maxChangeCount, CancellationToken cancellationToken);
    }
}
