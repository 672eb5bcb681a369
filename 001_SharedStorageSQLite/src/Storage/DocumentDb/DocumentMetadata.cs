namespace Shared.Storage.DocumentDb
{
    public class DocumentMetadata
    {
        public string Id { get; }
        public string Timestamp { get; }

        public DocumentMetadata(string id, string timestamp)
        {
            Id = id;
            Timestamp = timestamp;
        }
    }
}
