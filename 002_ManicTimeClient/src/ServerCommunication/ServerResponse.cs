namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// A resource and its ETag; no resource when the server answered "not modified".
    /// </summary>
    public class ServerResponse<TResource>
    {
        public TResource Resource { get; }
        public string ETag { get; }

        public ServerResponse(TResource resource, string eTag)
        {
            Resource = resource;
            ETag = eTag;
        }
    }
}
