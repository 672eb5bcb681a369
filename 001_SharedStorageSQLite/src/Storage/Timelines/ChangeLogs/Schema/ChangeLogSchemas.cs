namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>
    /// The kinds of timeline this storage knows.
    /// </summary>
    public static class ChangeLogSchemas
    {
        public static readonly ChangeLogSchema[] All =
        {
            new ChangeLogSchema(new ChangeLogSchemaType("Applications", 1)),
            new ChangeLogSchema(new ChangeLogSchemaType("Documents", 1)),
            new ChangeLogSchema(new ChangeLogSchemaType("Tags", 1))
        };
    }
}
