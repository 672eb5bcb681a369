/*
 * Exposes one shared constant list identifier with the value 1.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagSource
    {
        public static readonly int TagCombinationListId = 1;
    }
}
