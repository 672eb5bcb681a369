/*
 * Marks a timeline key that is missing from local storage, as opposed to the remote side.
 */
namespace ManicTime.Client
{
    using Shared.Storage.Timelines;

    public class LocalTimelineNotFoundException : TimelineNotFoundException
    {
        public LocalTimelineNotFoundException(string timelineKey)
            : base(timelineKey)
        {
        }
    }
}
