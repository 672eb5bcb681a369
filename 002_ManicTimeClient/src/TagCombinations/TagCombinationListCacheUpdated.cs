/*
 * Immutable message that carries one tag combination list, stored exactly as passed, including
 * null.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListCacheUpdated
    {
        public TagCombinationList TagCombinationList { get; }

        public TagCombinationListCacheUpdated(TagCombinationList tagCombinationList)
        {
            TagCombinationList = tagCombinationList;
        }
    }
}
