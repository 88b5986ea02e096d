using System.Collections.Generic;
using System.Linq;
using CyvovelCommon.Player.PlayableScript;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Picks the tree node whose text matches a recorded node text.
    /// </summary>
    public static class TreeNodeMatcher
    {
        /// <summary>
        /// Candidates are (node key, text) pairs; one node may appear with several texts. The
        /// recorded key wins when it is among the matches. Otherwise a single match is taken, and
        /// several matches give the first one only when selectFirstMatch is set, else
        /// MultipleMatches with no key.
        /// </summary>
        public static TreeNodeMatchResult Match(List<KeyValuePair<string, string>> candidates, string nodeText, string selectedKey,
            MatchOperator matchOperator, bool selectFirstMatch)
        {
            var matchingKeys = candidates
                .Where(candidate => MatchOperatorHelper.MatchValues(nodeText, candidate.Value, matchOperator))
                .Select(candidate => candidate.Key)
                .Distinct()
                .ToList();

            var result = new TreeNodeMatchResult { MatchingKeys = matchingKeys };
            if (matchingKeys.Count == 0)
            {
                result.Status = TreeNodeMatchStatus.NotFound;
                return result;
            }
            if (!string.IsNullOrEmpty(selectedKey) && matchingKeys.Contains(selectedKey))
            {
                result.Status = TreeNodeMatchStatus.Found;
                result.Key = selectedKey;
                return result;
            }
            if (matchingKeys.Count == 1 || selectFirstMatch)
            {
                result.Status = TreeNodeMatchStatus.Found;
                result.Key = matchingKeys[0];
                return result;
            }
            result.Status = TreeNodeMatchStatus.MultipleMatches;
            return result;
        }
    }
}
