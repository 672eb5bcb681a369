using System;
using System.Diagnostics;
using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Times the work until the result is disposed, and writes it to the debug output.
        /// </summary>
        public static IDisposable NewTask(string name)
        {
            var stopwatch = Stopwatch.StartNew();
            return Disposable.Create(() => Debug.WriteLine($"{name}: {stopwatch.Elapsed}"));
        }
    }
}
