namespace ManicTime.Client.Synchronization
{
    public enum SettingsServerType
    {
        /// <summary>
        /// Timelines are exchanged both ways.
        /// </summary>
        Standard,

        /// <summary>
        /// This installation's timelines are only pushed up to the server.
        /// </summary>
        ExchangeUpwards
    }
}
