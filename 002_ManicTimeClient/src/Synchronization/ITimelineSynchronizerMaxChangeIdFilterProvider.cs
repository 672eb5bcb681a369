using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Optional, handed in by a caller: caps the private changes that one sync publishes.
    /// </summary>
    public interface ITimelineSynchronizerMaxChangeIdFilterProvider
    {
        /// <summary>
        /// The last change to publish, null for none; stop ends the sync after this batch.
        /// </summary>
        RandomSequence GetMaxChangeId(Change[] changes, out bool stop);
    }
}
