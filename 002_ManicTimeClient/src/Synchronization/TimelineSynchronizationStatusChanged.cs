/*
 * Describes a change in a server timeline's synchronization status, with an optional exception.
 * All three values are fixed in the constructor and exposed read-only, and the exception is null
 * unless the caller supplies one.
 */
using System;

namespace ManicTime.Client.Synchronization
{
    public class TimelineSynchronizationStatusChanged
    {
        public TimelineSynchronizationStatusChanged(SettingsServerTimeline timeline,
                                                    TimelineStatusChangeType changeType,
                                                    Exception exception = null)
        {
            Timeline = timeline;
            ChangeType = changeType;
            Exception = exception;
        }

        public SettingsServerTimeline Timeline { get; }

        public TimelineStatusChangeType ChangeType { get; }

        public Exception Exception { get; }
    }
}
