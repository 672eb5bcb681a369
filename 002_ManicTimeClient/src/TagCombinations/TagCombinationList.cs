/*
 * Builds an immutable tag combination list, either from stored transport objects or from raw
 * combination strings. Both constructors record the list id, a cache timestamp string and a
 * sequence timestamp.
 */
using System.Linq;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.Tags;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationList
    {
        public int TagCombinationListId { get; }
        public string CacheTimestamp { get; }
        public TagCombination[] TagCombinations { get; }
        public RandomSequence Timestamp { get; }

        public TagCombinationList(int tagCombinationListId, string cacheTimestamp, TagCombinationDto[] tagCombinations, RandomSequence timestamp)
        {
            TagCombinationListId = tagCombinationListId;
            CacheTimestamp = cacheTimestamp;
            // Select throws if the array is null. Each element is converted by its own
            // CreateTagCombination.
            TagCombinations = tagCombinations.Select(x => x.CreateTagCombination()).ToArray();
            Timestamp = timestamp;
        }

        public TagCombinationList(int tagCombinationListId, string cacheTimestamp, string[] tagCombinations, string notes, RandomSequence timestamp)
        {
            TagCombinationListId = tagCombinationListId;
            CacheTimestamp = cacheTimestamp;
            // TagUtil turns each raw string into a tag array, and the same notes value is attached
            // to every resulting combination.
            TagCombinations = tagCombinations
                .Select(tc => new TagCombination(
                    TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc), notes))
                .ToArray();
            Timestamp = timestamp;
        }
    }
}
