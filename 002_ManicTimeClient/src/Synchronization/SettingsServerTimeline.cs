using System;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// A timeline that the server syncs, by key. It also includes every timeline of its schema
    /// with its home: Device for the timelines of this installation.
    /// </summary>
    public class SettingsServerTimeline
    {
        public string TimelineKey { get; set; }
        public string SchemaName { get; set; }
        public string Home { get; set; }

        public string GetUniqueKey()
        {
            return TimelineKey;
        }

        public bool Includes(string schemaName, string home)
        {
            return string.Equals(SchemaName, schemaName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Home, home, StringComparison.OrdinalIgnoreCase);
        }
    }
}
