/*
 * Tests a socket plug-in by sending browser-style JSON over a local WebSocket and then reading the
 * result back through the services the plug-in registers. One `LoadedPlugin` fixture builds those
 * services once for the whole class. `Send` waits until the message shows up in the static
 * `DocumentSocketServer.DocumentCache`, so the tests that follow read the same shared cache. Each
 * test uses its own process names so that entries left by other tests cannot change its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

namespace Tests.PluginsSocket
{
    /// <summary>
    /// xUnit creates a single `LoadedPlugin` for every test in this class, so the plug-in's socket
    /// and the static cache live across tests and are not reset between them.
    /// </summary>
    public class SocketPluginTests : IClassFixture<SocketPluginTests.LoadedPlugin>
    {
        private readonly LoadedPlugin _plugin;

        public SocketPluginTests(LoadedPlugin plugin)
        {
            _plugin = plugin;
        }

        [Fact]
        public void BrowserMessageGivesTheSiteAndStatus()
        {
            Send("Chrome", "{\"ProcessName\":\"Chrome\",\"Title\":\"A page\",\"Url\":\"https://example.org/a?b=1\",\"IsPrivate\":false}");

            // The message said "Chrome" but the lookup uses "chrome", and `Send` waits on the
            // lower-cased key, so the test expects process names to be matched without regard to
            // case.
            var document = _plugin.Get<IDocumentRetreiver>().GetDocument(new ApplicationInfo { ProcessName = "chrome" });
            Assert.Equal(DocumentTypes.WebSite, document.DocumentType);
            // The group name is expected to be the URL's host alone, while the document name keeps
            // the full URL with its path and query.
            Assert.Equal("example.org", document.DocumentGroupName);
            Assert.Equal("https://example.org/a?b=1", document.DocumentName);
            Assert.Equal("A page", document.Title);
            Assert.Equal(ApplicationStatus.Ok, Status("chrome"));
        }

        [Fact]
        public void PrivateMessageMakesTheStatusPrivate()
        {
            Send("firefox", "{\"ProcessName\":\"firefox\",\"Title\":\"Hidden\",\"Url\":\"https://example.com/\",\"IsPrivate\":true}");

            Assert.Equal(ApplicationStatus.Private, Status("firefox"));
        }

        [Fact]
        public void ProcessThatSentNothingGetsNoDocument()
        {
            // Nothing was ever sent for "notepad", so the test expects no document and a status of
            // Ok rather than Private.
            Assert.Null(_plugin.Get<IDocumentRetreiver>().GetDocument(new ApplicationInfo { ProcessName = "notepad" }));
            Assert.Equal(ApplicationStatus.Ok, Status("notepad"));
        }

        [Fact]
        public void PagesFromTwoBrowsersAtOnceAreAllKeptWhileTheHostAsks()
        {
            // Each browser's socket stores its pages on a thread of its own, as OnMessage does.
            var browsers = new[] { "one", "two" }.Select(browser => new Thread(() =>
            {
                // Each thread writes 100000 distinct keys, the browser name plus a counter, so the
                // two threads never write the same key.
                for (var i = 0; i < 100000; i++)
                {
                    DocumentSocketServer.DocumentCache[browser + i] = new BrowserMessageContainer(new BrowserMessage { Url = "https://example.org/" });
                }
            })).ToArray();
            Array.ForEach(browsers, browser => browser.Start());
            // The main thread keeps asking for a status while the writers run, so reads and writes
            // of the cache overlap.
            while (browsers.Any(browser => browser.IsAlive))
            {
                // "one0" is the first key thread "one" writes, so this lookup may find it present
                // or absent depending on timing.
                Status("one0");
            }

            // Every key written by thread "two" must still be readable once both threads have
            // finished.
            Assert.Equal(100000, Enumerable.Range(0, 100000).Count(i => DocumentSocketServer.GetDocument("two" + i) != null));
        }

        /// <summary>
        /// This asks the plug-in's status provider for a process name and passes a zero `IntPtr` as
        /// the second argument; the result is nullable.
        /// </summary>
        private ApplicationStatus? Status(string processName)
        {
            return _plugin.Get<IApplicationStatusProvider>().GetApplicationStatus(new ActiveProcess { ProcessName = processName }, IntPtr.Zero);
        }

        private static void Send(string processName, string message)
        {
            // Tries ports 42870 to 42879 in order and sends the message only on the first one
            // whose connection opens.
            for (var port = 42870; port < 42880; port++)
            {
                using (var socket = new WebSocket($"ws://127.0.0.1:{port}/manictime-document"))
                {
                    socket.Connect();
                    if (socket.ReadyState != WebSocketState.Open)
                    {
                        continue;
                    }

                    // The socket library fails a message that arrives while the server is still
                    // opening the session, so the message follows the opening as a browser's would.
                    Thread.Sleep(300);
                    socket.Send(message);
                    // `SpinUntil` returns false on timeout instead of throwing, so a message that
                    // never lands shows up as a failed assertion later and not here.
                    SpinWait.SpinUntil(() => DocumentSocketServer.DocumentCache.ContainsKey(processName.ToLower()), TimeSpan.FromSeconds(5));
                    return;
                }
            }

            // This is reached only when none of the ten ports opened a connection.
            throw new InvalidOperationException("No plug-in socket is listening.");
        }

        /// <summary>
        /// Acts as the service registry handed to the plug-in. The `PluginRegistrator` object is
        /// thrown away at once, so every registration has to happen inside its constructor.
        /// </summary>
        public class LoadedPlugin : IServiceRegistry
        {
            private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

            public LoadedPlugin()
            {
                new PluginRegistrator(this);
            }

            public void RegisterInstance<T>(T instance)
            {
                // The key is the static type argument, so a later registration for the same `T`
                // replaces the earlier one, and `Get` has to ask for exactly that type.
                _instances[typeof(T)] = instance;
            }

            public T Get<T>()
            {
                // An unregistered type makes the dictionary throw `KeyNotFoundException`.
                return (T)_instances[typeof(T)];
            }
        }
    }
}
