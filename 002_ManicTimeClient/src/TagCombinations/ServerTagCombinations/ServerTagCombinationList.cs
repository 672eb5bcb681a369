/*
 * Immutable pair of an ETag value and an array of tag combination strings; the shared NoChanges
 * instance holds null for both.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationList
    {
        public static readonly ServerTagCombinationList NoChanges = new ServerTagCombinationList(null, null);

        public string ETag { get; }
        public string[] TagCombinations { get; }

        public ServerTagCombinationList(string eTag, string[] tagCombinations)
        {
            ETag = eTag;
            TagCombinations = tagCombinations;
        }
    }
}
