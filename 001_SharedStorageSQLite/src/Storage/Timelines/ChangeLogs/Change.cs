using ManicTime.Storage;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// One change of a timeline: its id in the change log and its content, which the storage
    /// keeps as given.
    /// </summary>
    public class Change
    {
        public RandomSequence ChangeId { get; }
        public string Data { get; }

        public Change(RandomSequence changeId, string data)
        {
            ChangeId = changeId;
            Data = data;
        }
    }
}
