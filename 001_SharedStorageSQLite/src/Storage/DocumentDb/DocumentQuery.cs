namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Immutable filter on one document type: null members match every document.
    /// </summary>
    public class DocumentQuery
    {
        public static readonly DocumentQuery All = new DocumentQuery(null, null);

        public string[] Ids { get; }
        public string Timestamp { get; }

        private DocumentQuery(string[] ids, string timestamp)
        {
            Ids = ids;
            Timestamp = timestamp;
        }

        public DocumentQuery WithIds(params string[] ids)
        {
            return new DocumentQuery(ids, Timestamp);
        }

        public DocumentQuery WithTimestamp(string timestamp)
        {
            return new DocumentQuery(Ids, timestamp);
        }
    }
}
