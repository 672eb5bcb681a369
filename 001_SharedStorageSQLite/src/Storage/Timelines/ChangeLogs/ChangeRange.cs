using ManicTime.Storage;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class ChangeRange
    {
        public RandomSequence To { get; }

        public ChangeRange(RandomSequence to)
        {
            To = to;
        }
    }
}
