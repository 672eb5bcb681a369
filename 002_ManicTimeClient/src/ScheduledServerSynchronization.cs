/*
 * Holds one server's due time as an offset from when it was built, measured by a stopwatch started
 * then. The remaining time shrinks as the stopwatch runs and goes negative once the sync is due.
 */
namespace ManicTime.Client
{
    using System;
    using System.Diagnostics;

    public class ScheduledServerSynchronization
    {
        private readonly Stopwatch _syncTimer;
        private readonly TimeSpan _nextSyncTime;

        public string ServerId { get; }

        public TimeSpan TimeUntilNextSync => _nextSyncTime - _syncTimer.Elapsed;

        public ScheduledServerSynchronization(string serverId, TimeSpan nextSyncTime)
        {
            ServerId = serverId;
            _syncTimer = Stopwatch.StartNew();
            _nextSyncTime = nextSyncTime;
        }
    }
}
