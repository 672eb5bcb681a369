using System;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            base.IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var browserMessage = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
            DocumentSocketServer.DocumentCache[browserMessage.ProcessName.ToLower()] = new BrowserMessageContainer(browserMessage);
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
