/*
 * Marks a timeline key that is missing on the remote side, the counterpart of the local case.
 */
namespace ManicTime.Client
{
    using Shared.Storage.Timelines;

    public class RemoteTimelineNotFoundException : TimelineNotFoundException
    {
        public RemoteTimelineNotFoundException(string timelineKey)
            : base(timelineKey)
        {
        }
    }
}
