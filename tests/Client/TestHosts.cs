/*
 * TestServer runs StandInServer on a loopback port, with a temporary tag combination file that
 * starts with one line. TestBackEnd puts settings.json in the folder of a new SQLite database and
 * starts the back end's Program on that pair, so a test can later rewrite the file the back end
 * reads. Settings and Timeline build that JSON, Stop ends the startup services in reverse order,
 * and WaitUntil polls background results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.StartupServices;
using Server;
using Tests.Storage;

namespace Tests.Client
{
    /// <summary>
    /// The server stand-in on a free port of 127.0.0.1, with its tag combination file.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly WebApplication _app;

        public string Url { get; }
        public string TagCombinationsFile { get; } = Path.GetTempFileName();

        public TestServer()
        {
            // Binding port 0 lets the system choose a free port. The listener is stopped at once
            // so that the web app can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The URL ends in a slash, which the clients take as the server's base.
            Url = $"http://127.0.0.1:{port}/";
            File.WriteAllText(TagCombinationsFile, "Work, Client A\n");
            _app = StandInServer.Create(port, TagCombinationsFile);
            // Blocks until the app is listening, so tests can call it as soon as the fixture
            // exists.
            _app.StartAsync().Wait();
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
        }
    }

    /// <summary>
    /// The back end as its start builds it, in a data folder of its own.
    /// </summary>
    public sealed class TestBackEnd : IDisposable
    {
        public string SettingsPath { get; }
        /// <summary>
        /// A new database for each back end. Its DataSource folder also decides where the settings
        /// file goes.
        /// </summary>
        public string ConnectionString { get; } = SQLiteDatabaseTests.NewConnectionString();
        public IContainer Container { get; private set; }

        private TestBackEnd(string settings)
        {
            // The settings file sits beside the database file, so each back end has a data folder
            // of its own.
            SettingsPath = Path.Combine(Path.GetDirectoryName(new SqliteConnectionStringBuilder(ConnectionString).DataSource), "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, settings);
        }

        /// <summary>
        /// Settings(null) gives { "quickExit": true, "server": null }. A URL gives server "s" with
        /// a SyncInterval of 600 and the given timeline objects.
        /// </summary>
        public static string Settings(string url, string timelines = "", bool quickExit = true)
        {
            var server = url == null ? "null" : $"{{ \"Id\": \"s\", \"Url\": \"{url}\", \"SyncInterval\": 600, \"Timelines\": [ {timelines} ] }}";
            // bool.ToString gives "True" or "False", which is lowercased to make a JSON literal.
            return $"{{ \"quickExit\": {quickExit.ToString().ToLower()}, \"server\": {server} }}";
        }

        public static string Timeline(string key, string home)
        {
            return $"{{ \"TimelineKey\": \"{key}\", \"SchemaName\": \"Applications\", \"Home\": \"{home}\" }}";
        }

        public static async Task<TestBackEnd> StartAsync(string settings)
        {
            var backEnd = new TestBackEnd(settings);
            // The settings file already exists when the program starts and reads it.
            backEnd.Container = await Program.StartAsync(backEnd.SettingsPath, backEnd.ConnectionString);
            return backEnd;
        }

        public void Stop()
        {
            // Stops the startup services in the reverse of the order the container lists them,
            // waiting for each before the next.
            foreach (var service in Container.Resolve<IEnumerable<IStartupService>>().Reverse())
            {
                service.StopAsync(CancellationToken.None).Wait();
            }
        }

        public void Dispose()
        {
            // Disposes the container without calling Stop first.
            Container.Dispose();
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 15)
        {
            // SpinUntil checks the condition repeatedly until it holds or the time runs out, and
            // then the assertion fails with this message.
            Xunit.Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds)), "Waited in vain.");
        }
    }
}
