namespace Shared.Storage.Timelines.Caching
{
    public interface ITimelineCache
    {
        /// <summary>
        /// Every timeline as last saved.
        /// </summary>
        Timeline[] Timelines { get; }
    }
}
