/*
 * Pairs the local and remote states of one timeline, as the state handler returns them once both
 * are known.
 */
namespace ManicTime.Client.Storage.Synchronization
{
    public class TimelineSynchronizationStates
    {
        public TimelineSynchronizationState Local { get; }
        public TimelineSynchronizationState Remote { get; }

        public TimelineSynchronizationStates(TimelineSynchronizationState local, TimelineSynchronizationState remote)
        {
            Local = local;
            Remote = remote;
        }
    }
}
