/*
 * Carries the timeline key and the expected and actual environment IDs of a remote timeline whose
 * environment does not match. It formats all three into the message and keeps them as read-only
 * properties for code that catches it.
 */
namespace ManicTime.Client
{
    using System;

    public class InvalidRemoteTimelineEnvironmentException : Exception
    {
        public InvalidRemoteTimelineEnvironmentException(string timelineKey, string expectedEnvironmentId,
            string actualEnvironmentId)
            : base(
                string.Format(
                    "Invalid remote timeline environmentId for timelineKey {0}. Expected environmentId {1}, but is {2}.",
                    timelineKey,
                    expectedEnvironmentId,
                    actualEnvironmentId))
        {
            // The values are stored as given; a null argument shows as empty text in the message
            // but stays null here.
            this.TimelineKey = timelineKey;
            this.ExpectedEnvironmentId = expectedEnvironmentId;
            this.ActualEnvironmentId = actualEnvironmentId;
        }

        public string TimelineKey { get; private set; }

        public string ExpectedEnvironmentId { get; private set; }

        public string ActualEnvironmentId { get; private set; }
    }
}
