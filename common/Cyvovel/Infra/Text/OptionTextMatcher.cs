using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Cyvovel.Infra.Text
{
    /// <summary>
    /// Wildcard matching of option texts: "*" stands for any run of characters, "?" for one
    /// character. Matching is case-insensitive and covers the whole (trimmed) option text.
    /// </summary>
    public static class OptionTextMatcher
    {
        public static bool IsPattern(string text)
        {
            return !string.IsNullOrEmpty(text) && (text.IndexOf('*') >= 0 || text.IndexOf('?') >= 0);
        }

        /// <summary>Index of the first candidate the pattern matches, -1 when none does.</summary>
        public static int FindIndex(List<string> candidates, string pattern)
        {
            if (candidates == null || pattern == null)
            {
                return -1;
            }

            var regex = new Regex("^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i] != null && regex.IsMatch(candidates[i].Trim()))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
