using System;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.Synchronization
{
    public static class GlobalAppSettingsSnapshotExtensions
    {
        /// <summary>
        /// The configured server; null when the settings have none or it has no Url.
        /// </summary>
        public static SettingsServer GetServer(this GlobalAppSettingsSnapshot snapshot)
        {
            var server = snapshot.Get<SettingsServer>("server");
            return server?.Url == null ? null : server;
        }

        /// <summary>
        /// The servers whose Url is an absolute address.
        /// </summary>
        public static SettingsServer[] GetAllValidServers(this GlobalAppSettingsSnapshot snapshot)
        {
            var server = snapshot.GetServer();
            return server != null && Uri.IsWellFormedUriString(server.Url, UriKind.Absolute)
                ? new[] { server }
                : new SettingsServer[0];
        }
    }
}
