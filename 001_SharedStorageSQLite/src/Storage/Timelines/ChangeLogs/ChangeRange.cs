using ManicTime.Storage;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class ChangeRange
    {
        public RandomSequence From { get; }
        public RandomSequence To { get; }

        public ChangeRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }
    }
}
