using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// One AsyncLock for each key.
    /// </summary>
    public class AsyncLockWithKey
    {
        private readonly ConcurrentDictionary<string, AsyncLock> _locks;

        public AsyncLockWithKey(bool ignoreCase)
        {
            _locks = new ConcurrentDictionary<string, AsyncLock>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }

        public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            return _locks.GetOrAdd(key, _ => new AsyncLock()).LockAsync(cancellationToken);
        }
    }
}
