using System.Collections.Generic;
using System.Net;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// The server of the settings. SyncInterval is in seconds; null takes the default.
    /// </summary>
    public class SettingsServer
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public SettingsServerType ServerType { get; set; }
        public int? SyncInterval { get; set; }
        public SettingsServerTimeline[] Timelines { get; set; } = new SettingsServerTimeline[0];
        public NetworkCredential Credentials { get; set; }
        public Dictionary<string, string> DefaultRequestHeaders { get; set; }
    }
}
