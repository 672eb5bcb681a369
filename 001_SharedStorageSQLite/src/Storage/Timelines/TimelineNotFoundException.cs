using System;

namespace Shared.Storage.Timelines
{
    public class TimelineNotFoundException : Exception
    {
        public TimelineNotFoundException(string timelineKey)
            : base($"Timeline '{timelineKey}' not found.")
        {
        }
    }
}
