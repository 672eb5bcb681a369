using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Timers;
using System.Net.Sockets;
using WebSocketSharp;
using WebSocketSharp.Server;
using DocumentTypes = Finkit.ManicTime.Shared.DocumentTracking.DocumentTypes;

namespace Plugins.Socket
{
    public class DocumentSocketServer
    {
        private WebSocketServer _server = null;
        private int _startPort = 42870;


        public static ConcurrentDictionary<string, BrowserMessageContainer> DocumentCache
        {
            get;
            private set;
        }

        public DocumentSocketServer()
        {
            DocumentCache = new ConcurrentDictionary<string, BrowserMessageContainer>();

            var timer = new Timer()
            {
                AutoReset = true,
                Interval = 300000
            };
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            this.SubscribeServer();
        }

        public static DocumentInfo GetDocument(string processName)
        {
            var container = DocumentCache.GetValueOrDefault(processName.ToLower());
            if (container?.BrowserMessage.Url != null && container?.IsValid == true)
            {
                var url = UrlHelper.ExtractUrl(container.BrowserMessage.Url);
                return new DocumentInfo()
                {
                    DocumentGroupName = url.Host,
                    DocumentName = url.ToString(),
                    DocumentType = DocumentTypes.WebSite,
                    Title = container.BrowserMessage.Title
                };
            }
            return null;
        }

        public static bool IsPrivate(string processName)
        {
            var container = DocumentCache.GetValueOrDefault(processName.ToLower());
            if (container != null && container.IsValid)
            {
                if (container.BrowserMessage.IsPrivate.HasValue)
                {
                    return container.BrowserMessage.IsPrivate.Value;
                }
                return false;
            }
            return false;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.SubscribeServer();
        }

        private void SubscribeServer()
        {
            if (this._server != null)
            {
                return;
            }
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    this._server = new WebSocketServer("ws://127.0.0.1:" + (this._startPort + i));
                    this._server.AddWebSocketService<DocumentExtension>("/manictime-document");
                    this._server.Start();
                    Console.WriteLine("Listening:" + (this._startPort + i));
                }
                catch (SocketException)
                {
                    this._server = null;
                    continue;
                }
                break;
            }
        }
    }
}
