/*
 * Reads and writes a replica timeline's last master change sequence, which is kept as a string
 * timeline property: 42 is stored as "42" and parsed back to 42. The Timeline overloads require a
 * replica, which the code recognises by a non-null PrivateChangeLog, and throw
 * InvalidOperationException otherwise. The TimelinePropertyUpdates overload and CreateProperty
 * make no such check. Passing null removes the property instead of storing an empty value.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization
{
    public static class LastMasterChangeSequenceHelper
    {
        private const string LastMasterChangeSequencePropertyName = "lastMasterChangeSequence";

        public static int? GetLastMasterChangeSequence(this Timeline timeline)
        {
            if (timeline.PrivateChangeLog == null)
            {
                throw new InvalidOperationException("Timeline must be replica.");
            }

            var value = timeline.Properties.GetValueOrDefault(LastMasterChangeSequencePropertyName)?.Value;
            // A missing property gives null, and a stored value that is not a valid integer makes
            // Int32.Parse throw.
            return value == null ? null : Int32.Parse(value);
        }

        public static Timeline UpdateLastMasterChangeSequence(this Timeline timeline, int? sequence)
        {
            if (timeline.PrivateChangeLog == null)
            {
                throw new InvalidOperationException("Timeline must be replica.");
            }

            if (sequence != null)
            {
                return timeline.SetProperty(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
            }
            else
            {
                return timeline.DeleteProperty(LastMasterChangeSequencePropertyName);
            }
        }

        public static TimelinePropertyUpdates UpdateLastMasterChangeSequence(this TimelinePropertyUpdates propertyUpdates, int? sequence)
        {
            if (sequence != null)
            {
                return propertyUpdates.Set(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
            }
            else
            {
                return propertyUpdates.Delete(LastMasterChangeSequencePropertyName);
            }
        }

        public static TimelineProperty CreateProperty(int sequence)
        {
            return TimelineProperty.Create(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
        }
    }
}
