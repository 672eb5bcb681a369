/*
 * Runs the back end as a console process: it prepares the data folder and settings, builds an
 * Autofac container, updates the SQLite database, starts the startup services and then waits.
 * Status events from timeline sync, tag combination list sync and the tag combination cache reach
 * the console through Rx subjects. Startup keeps a fixed order (build, update the database,
 * subscribe the printers, start services), and shutdown stops the services in reverse before the
 * container is disposed.
 */
namespace ManicTime.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reactive.Subjects;
    using System.Threading;
    using System.Threading.Tasks;
    using Autofac;
    using ManicTime.Client.ServerCommunication;
    using ManicTime.Client.Synchronization;
    using ManicTime.Client.TagCombinations;
    using ManicTime.Client.TagCombinations.ServerTagCombinations;
    using Microsoft.Data.Sqlite;
    using Oblatix.ManicTime.Common;
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.DeviceInformation;
    using Oblatix.ManicTime.Shared.StartupServices;
    using Shared.Storage.Caching;
    using Shared.Storage.DocumentDb;
    using Shared.Storage.SQLite;
    using Shared.Storage.SQLite.DatabaseInitialization;
    using Shared.Storage.Timelines;
    using Shared.Storage.Timelines.Caching;
    using Shared.Storage.Timelines.Diagnostics;

    /// <summary>
    /// The back end: its data folder (the first argument, "data" by default) holds settings.json
    /// and the database. Runs until Ctrl+C or the end of standard input.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // A relative folder is resolved against the current working directory, so with no
            // argument the data folder sits wherever the process was started.
            var dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
            Directory.CreateDirectory(dataFolder);
            var settingsPath = Path.Combine(dataFolder, "settings.json");
            // Only the first run copies the settings shipped beside the program; later runs keep
            // the user's edited copy, and a missing shipped file makes File.Copy throw.
            if (!File.Exists(settingsPath))
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, "settings.json"), settingsPath);
            }

            var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataFolder, "data.db") }.ToString();
            using (var container = await StartAsync(settingsPath, connectionString).ConfigureAwait(false))
            {
                var stop = new TaskCompletionSource<bool>();
                // Setting e.Cancel keeps Ctrl+C from ending the process at once, so the services
                // below still get stopped.
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    stop.TrySetResult(true);
                };
                // ReadToEnd returns only when standard input closes, so closing or ending piped
                // input stops the back end just as Ctrl+C does.
                await Task.WhenAny(stop.Task, Task.Run(() => Console.In.ReadToEnd())).ConfigureAwait(false);

                Console.WriteLine("Stopping");
                // Autofac returns the services in registration order, the same order they were
                // started in, so reversing it stops the last one started first.
                foreach (var service in container.Resolve<IEnumerable<IStartupService>>().Reverse())
                {
                    await service.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }

            return 0;
        }

        /// <summary>
        /// Brings the database up to date, builds the container, has each status event printed and
        /// starts every startup service.
        /// </summary>
        public static async Task<IContainer> StartAsync(string settingsPath, string connectionString)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<SynchronizationModule>();
            builder.RegisterInstance(new GlobalAppSettings(settingsPath));
            builder.RegisterType<TempFileHandler>().SingleInstance();
            builder.RegisterType<SQLiteDatabaseProvider>().AsSelf().As<ISQLiteDatabaseProvider>().SingleInstance();
            builder.RegisterType<SQLiteDatabaseUpdateProviderFactory>().SingleInstance();
            builder.Register(c => new DocumentDatabase(c.Resolve<ISQLiteDatabaseProvider>(), connectionString)).SingleInstance();
            builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
            builder.RegisterType<TimelineService>().As<ITimelineService>().As<ITimelineCache>().SingleInstance();
            builder.RegisterType<TimelineLockService>().SingleInstance();
            builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
            builder.RegisterType<ServerHttpClientFactory>().SingleInstance();
            builder.RegisterType<TagCombinationListDatabase>().As<ITagCombinationListDatabase>().SingleInstance();
            builder.RegisterType<TagCombinationListCache>().SingleInstance();
            builder.RegisterType<ServerTagCombinationListService>().SingleInstance();
            builder.RegisterType<ServerTagCombinationListSynchronizationService>().SingleInstance();
            builder.RegisterType<ServerTagCombinationListSynchronizationScheduler>().SingleInstance();
            builder.RegisterType<TagCombinationListCacheStartupService>().As<IStartupService>().SingleInstance();
            builder.RegisterType<ServerTagCombinationListSynchronizationSchedulerStartupService>().As<IStartupService>().SingleInstance();
            // Each subject is shared by every component that publishes or listens on its event
            // type; the two kept in variables are also printed below.
            RegisterSubject<TagCombinationListSaved>(builder);
            var cacheUpdated = RegisterSubject<CachedValueUpdated<int, TagCombinationList>>(builder);
            var tagCombinationSyncStatus = RegisterSubject<ServerTagCombinationListSynchronizationStatusChanged>(builder);
            var container = builder.Build();

            // The database is updated after the container is built, since the updater comes from
            // it, but before any service starts, so no service meets an old schema.
            await container.Resolve<SQLiteDatabaseUpdateProviderFactory>().Create(connectionString)
                .UpdateDatabaseAsync(CancellationToken.None).ConfigureAwait(false);

            // Subscribing before the services start means the first sync events are printed too.
            container.Resolve<ServerSynchronizationService>().Observe().Subscribe(e =>
                Print($"Timeline {e.Timeline.TimelineKey}: {e.ChangeType}", e.Exception));
            tagCombinationSyncStatus.Subscribe(e => Print($"Tag combination list sync: {e.ChangeType}", e.Exception));
            // A null NewValue marks a removal; otherwise tags in one combination are joined with
            // commas and combinations with bars, so combinations [a, b] and [c] print as a, b | c.
            cacheUpdated.Subscribe(e => Print(e.NewValue == null
                ? $"Tag combination list {e.Key} removed from the cache"
                : $"Tag combination list {e.Key} cached: {string.Join(" | ", e.NewValue.TagCombinations.Select(c => string.Join(", ", c.Tags)))}", null));

            // Services start one at a time in registration order, each awaited before the next.
            foreach (var service in container.Resolve<IEnumerable<IStartupService>>())
            {
                await service.StartAsync(CancellationToken.None).ConfigureAwait(false);
            }

            Print("Started", null);
            return container;
        }

        /// <summary>
        /// One subject is registered both as IObservable and IObserver of T, so whatever a
        /// publisher pushes into the observer goes straight to every subscriber.
        /// </summary>
        private static Subject<T> RegisterSubject<T>(ContainerBuilder builder)
        {
            var subject = new Subject<T>();
            builder.RegisterInstance(subject).As<IObservable<T>>().As<IObserver<T>>();
            return subject;
        }

        private static void Print(string text, Exception exception)
        {
            // Only the innermost exception's message is shown, after a colon; a start prints like
            // 09:15:00 Started.
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}{(exception == null ? "" : ": " + exception.GetBaseException().Message)}");
        }
    }
}
