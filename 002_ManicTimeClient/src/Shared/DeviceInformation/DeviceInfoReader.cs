/*
 * Keeps one device info document under the fixed id current. The first request creates it with a
 * fresh GUID as environment id if it is not stored yet, and every later request returns the copy
 * cached in memory.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Shared.Storage.DocumentDb;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    /// <summary>
    /// This installation's environment id: made on first use and kept in the database.
    /// </summary>
    public class DeviceInfoReader : IDeviceInfoReader
    {
        private const string DocumentId = "current";

        private readonly DocumentDatabase _documentDatabase;
        /// <summary>
        /// Serializes callers so two first calls cannot each find no document and create two
        /// different ids.
        /// </summary>
        private readonly AsyncLock _lock = new AsyncLock();
        private DeviceInfo _deviceInfo;

        public DeviceInfoReader(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase.Configure(DocumentConfiguration.Create<DeviceInfo>()
                .SetDocumentType("DeviceInfo")
                .SetId(d => DocumentId, false));
        }

        public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken)
        {
            using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // The chain stops at the first non-null value: the cached one, then the stored
                // document, then a newly created one, and whichever it is becomes the cache.
                return _deviceInfo = _deviceInfo
                    ?? (await _documentDatabase.GetAsync<DeviceInfo>(DocumentQuery.All.WithIds(DocumentId), cancellationToken).ConfigureAwait(false)).SingleOrDefault()
                    ?? await _documentDatabase.CreateAsync(new DeviceInfo { EnvironmentId = Guid.NewGuid().ToString() }, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
