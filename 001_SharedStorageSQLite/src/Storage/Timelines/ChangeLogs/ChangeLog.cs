using System.Linq;
using ManicTime.Storage;
using Newtonsoft.Json;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// Changes in order. CommitedRange is null while the log holds none.
    /// </summary>
    public class ChangeLog
    {
        public static readonly ChangeLog Empty = new ChangeLog(new Change[0], null);

        public Change[] Changes { get; }
        public RandomSequence LastGarbageCollectedChangeId { get; }

        [JsonIgnore]
        public ChangeRange CommitedRange => Changes.Length == 0
            ? null
            : new ChangeRange(Changes[Changes.Length - 1].ChangeId);

        public ChangeLog(Change[] changes, RandomSequence lastGarbageCollectedChangeId)
        {
            Changes = changes ?? new Change[0];
            LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
        }

        public ChangeLog Append(Change[] changes)
        {
            return new ChangeLog(Changes.Concat(changes).ToArray(), LastGarbageCollectedChangeId);
        }

        public ChangeLog Without(RandomSequence[] changeIds)
        {
            return new ChangeLog(Changes.Where(c => !changeIds.Contains(c.ChangeId)).ToArray(), LastGarbageCollectedChangeId);
        }
    }
}
