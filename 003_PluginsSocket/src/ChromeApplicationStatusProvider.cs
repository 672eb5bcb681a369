using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;

namespace Plugins.Socket
{
    public class ChromeApplicationStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            if (DocumentSocketServer.IsPrivate(process.ProcessName))
            {
                return ApplicationStatus.Private;
            }
            return ApplicationStatus.Ok;
        }
    }
}
