namespace Shared.Storage.Timelines
{
    public class TimelineProperty
    {
        public string Name { get; }
        public string Value { get; }
        public bool IsPublic { get; }

        public TimelineProperty(string name, string value, bool isPublic)
        {
            Name = name;
            Value = value;
            IsPublic = isPublic;
        }

        public static TimelineProperty Create(string name, string value, bool isPublic)
        {
            return new TimelineProperty(name, value, isPublic);
        }
    }
}
