using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Property changes to store together with other changes of a timeline; a null property
    /// deletes its name.
    /// </summary>
    public class TimelinePropertyUpdates
    {
        public static readonly TimelinePropertyUpdates Empty = new TimelinePropertyUpdates(new KeyValuePair<string, TimelineProperty>[0]);

        private readonly KeyValuePair<string, TimelineProperty>[] _updates;

        private TimelinePropertyUpdates(KeyValuePair<string, TimelineProperty>[] updates)
        {
            _updates = updates;
        }

        public TimelinePropertyUpdates Set(string name, string value, bool isPublic)
        {
            return With(name, TimelineProperty.Create(name, value, isPublic));
        }

        public TimelinePropertyUpdates Delete(string name)
        {
            return With(name, null);
        }

        public void ApplyTo(Dictionary<string, TimelineProperty> properties)
        {
            foreach (var update in _updates)
            {
                if (update.Value == null)
                {
                    properties.Remove(update.Key);
                }
                else
                {
                    properties[update.Key] = update.Value;
                }
            }
        }

        private TimelinePropertyUpdates With(string name, TimelineProperty property)
        {
            return new TimelinePropertyUpdates(_updates.Append(new KeyValuePair<string, TimelineProperty>(name, property)).ToArray());
        }
    }
}
