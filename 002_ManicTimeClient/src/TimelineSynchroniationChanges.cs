/*
 * Pairs the state of a timeline with the batch of public changes read with it; the local database
 * returns null instead when the read hits a concurrency conflict.
 */
namespace ManicTime.Client
{
    using Shared.Storage.Timelines.ChangeLogs;

    public class TimelineSynchroniationChanges
    {
        public TimelineSynchronizationState TimelineSynchronizationState { get;  }

        public Change[] Changes { get; }

        public TimelineSynchroniationChanges(TimelineSynchronizationState timelineSynchronizationState, Change[] changes)
        {
            TimelineSynchronizationState = timelineSynchronizationState;
            this.Changes = changes;
        }
    }
}
