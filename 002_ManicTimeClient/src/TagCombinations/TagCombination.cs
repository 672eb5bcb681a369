/*
 * Defines a tag combination (an array of tags plus notes) and a transport copy of it that converts
 * in both directions. Converting a null combination yields null.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationDto
    {
        public string[] Tags { get; }
        public string Notes { get; }

        public TagCombinationDto(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }

        public TagCombination CreateTagCombination()
        {
            return new TagCombination(Tags, Notes);
        }

        /// <summary>
        /// Null input gives null, so arrays can be mapped element by element. The Tags array
        /// reference is passed on as is, not copied.
        /// </summary>
        public static TagCombinationDto CreateDto(TagCombination tagCombination)
        {
            return tagCombination == null
                ? null
                : new TagCombinationDto(tagCombination.Tags, tagCombination.Notes);
        }
    }

    public class TagCombination
    {
        public string[] Tags { get; }
        public string Notes { get; }

        public TagCombination(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }
    }
}
