/*
 * The tag combination list as the server returns it in JSON.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public class TagCombinationListResource
    {
        public string[] TagCombinations { get; set; }
    }
}
