namespace ManicTime.Client.Storage.StorageLocations
{
    public static class TimelineHome
    {
        /// <summary>
        /// The home of the timelines made by this installation.
        /// </summary>
        public const string Device = "Device";
    }
}
