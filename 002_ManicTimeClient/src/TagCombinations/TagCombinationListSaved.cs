/*
 * Describes one stored change as the list before it and the list after it. The list before is null
 * on a create, and the list after is null on a delete.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListSaved
    {
        /// <summary>
        /// The id comes from the list before the save when there is one, otherwise from the list
        /// after it, so creates and deletes both resolve an id.
        /// </summary>
        public int TagCombinationListId => TagCombinationListBeforeSave?.TagCombinationListId ??
                                           TagCombinationListAfterSave.TagCombinationListId;
        public TagCombinationList TagCombinationListBeforeSave { get; }
        public TagCombinationList TagCombinationListAfterSave { get; }

        public TagCombinationListSaved(
            TagCombinationList tagCombinationListBeforeSave,
            TagCombinationList tagCombinationListAfterSave)
        {
            TagCombinationListBeforeSave = tagCombinationListBeforeSave;
            TagCombinationListAfterSave = tagCombinationListAfterSave;
        }
    }
}
