using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// What a new timeline is made from.
    /// </summary>
    public class CreateTimeline
    {
        public string TimelineKey { get; private set; }
        public SystemEnvironment HomeEnvironment { get; private set; }
        public string Name { get; private set; }
        public ChangeLogSchema Schema { get; private set; }
        public TimelineProperty[] Properties { get; private set; }
        public SystemEnvironment CurrentEnvironment { get; private set; }

        /// <summary>
        /// A copy here of a timeline whose home is elsewhere: its public log comes from there. The
        /// store keys timelines by TimelineKey, so it takes no timelineId of its own.
        /// </summary>
        public static CreateTimeline Replica(string timelineKey, SystemEnvironment homeEnvironment, int timelineId, string name,
            ChangeLogSchema schema, TimelineProperty[] properties, SystemEnvironment currentEnvironment)
        {
            return new CreateTimeline
            {
                TimelineKey = timelineKey,
                HomeEnvironment = homeEnvironment,
                Name = name,
                Schema = schema,
                Properties = properties,
                CurrentEnvironment = currentEnvironment
            };
        }
    }
}
