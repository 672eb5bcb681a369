using System;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// The update lock of one timeline and the timeline as read under it (null when missing).
    /// </summary>
    public class SingleTimelineLock : IDisposable
    {
        private readonly IDisposable _lock;

        public Timeline Timeline { get; }

        public SingleTimelineLock(IDisposable timelineLock, Timeline timeline)
        {
            _lock = timelineLock;
            Timeline = timeline;
        }

        public void Dispose()
        {
            _lock.Dispose();
        }
    }
}
