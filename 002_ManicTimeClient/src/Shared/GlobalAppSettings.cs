/*
 * Holds the latest parsed copy of one JSON settings file and refreshes it when the file changes on
 * disk. A FileSystemWatcher feeds change events into a subject, the subject is throttled, and each
 * settled burst rereads the file, replaces the snapshot and publishes it to subscribers.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// The settings of one JSON file, read at start and again whenever the file changes; each new
    /// reading is announced through ObserveUpdates.
    /// </summary>
    public class GlobalAppSettings : IDisposable
    {
        private readonly string _path;
        private readonly FileSystemWatcher _watcher;
        private readonly Subject<GlobalAppSettingsSnapshot> _updates = new Subject<GlobalAppSettingsSnapshot>();
        private readonly Subject<Unit> _fileChanges = new Subject<Unit>();
        private readonly IDisposable _fileChangesSubscription;
        private GlobalAppSettingsSnapshot _snapshot;

        public GlobalAppSettings(string path)
        {
            _path = Path.GetFullPath(path);
            // The first read happens in the constructor, so malformed JSON at start throws from
            // here rather than being logged.
            _snapshot = Read();
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path));
            _watcher.Changed += (s, e) => _fileChanges.OnNext(Unit.Default);
            _watcher.Created += (s, e) => _fileChanges.OnNext(Unit.Default);
            // Created and Renamed are watched as well because an editor that saves through a new
            // or renamed file does not always raise Changed.
            _watcher.Renamed += (s, e) => _fileChanges.OnNext(Unit.Default);
            // An editor's save raises several events; the file is read once they have settled.
            _fileChangesSubscription = _fileChanges.Throttle(TimeSpan.FromMilliseconds(300)).Subscribe(_ => Reload());
            _watcher.EnableRaisingEvents = true;
        }

        public GlobalAppSettingsSnapshot GetSnapshot()
        {
            return _snapshot;
        }

        public IObservable<GlobalAppSettingsSnapshot> ObserveUpdates()
        {
            return _updates.AsObservable();
        }

        public void Dispose()
        {
            _watcher.Dispose();
            _fileChangesSubscription.Dispose();
        }

        private void Reload()
        {
            try
            {
                // If Read throws, the assignment never happens, so the previous snapshot stays in
                // use and nothing is published.
                _snapshot = Read();
                _updates.OnNext(_snapshot);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private GlobalAppSettingsSnapshot Read()
        {
            // A missing file reads as an empty object rather than failing.
            return new GlobalAppSettingsSnapshot(File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject());
        }
    }
}
