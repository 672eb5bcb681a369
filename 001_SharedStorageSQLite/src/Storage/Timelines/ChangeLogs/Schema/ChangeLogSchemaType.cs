namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchemaType
    {
        public string Name { get; }
        public int Version { get; }

        public ChangeLogSchemaType(string name, int version)
        {
            Name = name;
            Version = version;
        }
    }
}
