namespace ManicTime.Client.Storage.Synchronization
{
    public enum TimelineSynchronizationDirection
    {
        /// <summary>
        /// Public changes are pulled, private ones published and local public ones pushed.
        /// </summary>
        Downstream,

        /// <summary>
        /// Local public changes are only pushed to the remote.
        /// </summary>
        LocalToRemote
    }
}
