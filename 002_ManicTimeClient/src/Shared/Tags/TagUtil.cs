using System;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Tags
{
    public static class TagUtil
    {
        /// <summary>
        /// "Work, client a, Client A" gives Work and client a: the tags of a comma separated
        /// combination, each once, in the casing it first has.
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination)
        {
            return (tagCombination ?? string.Empty)
                .Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
