using System.Collections.Generic;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// A timeline as stored. A master has no private change log; a replica keeps there the changes
    /// made here and not yet public. EnvironmentId is the home of the timeline, Timestamp changes on
    /// every save.
    /// </summary>
    public class Timeline
    {
        public string TimelineKey { get; set; }
        public string Name { get; set; }
        public string EnvironmentId { get; set; }
        public ChangeLogSchema Schema { get; set; }
        public Dictionary<string, TimelineProperty> Properties { get; set; } = new Dictionary<string, TimelineProperty>();
        public ChangeLog PublicChangeLog { get; set; } = ChangeLog.Empty;
        public ChangeLog PrivateChangeLog { get; set; }
        public string Timestamp { get; set; }

        /// <summary>
        /// The last change of the agreed history, the public log.
        /// </summary>
        public RandomSequence GetLastChangeId()
        {
            return PublicChangeLog.CommitedRange?.To;
        }

        public Timeline SetProperty(string name, string value, bool isPublic)
        {
            var copy = Copy();
            copy.Properties[name] = TimelineProperty.Create(name, value, isPublic);
            return copy;
        }

        public Timeline DeleteProperty(string name)
        {
            var copy = Copy();
            copy.Properties.Remove(name);
            return copy;
        }

        public Timeline Copy()
        {
            var copy = (Timeline)MemberwiseClone();
            copy.Properties = new Dictionary<string, TimelineProperty>(Properties);
            return copy;
        }
    }
}
