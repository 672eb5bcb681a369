using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Synchronization
{
    public interface ITimelineSynchronizationStateHandler
    {
        /// <summary>
        /// Both states of the timeline, made ready to sync; null when there is nothing to sync.
        /// </summary>
        Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken);

        /// <summary>
        /// True to try the sync again with fresh states; false rethrows the exception.
        /// </summary>
        Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken);
    }
}
