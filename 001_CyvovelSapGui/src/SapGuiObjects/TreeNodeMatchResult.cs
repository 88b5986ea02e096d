using System.Collections.Generic;
using CyvovelCommon.Player.PlayableScript;

namespace Cyvovel.SapGui.SapGuiObjects
{
    /// <summary>
    /// Outcome of looking up a tree node by its text: the status, the chosen key ("" when none
    /// was chosen) and every key whose text matched.
    /// </summary>
    public class TreeNodeMatchResult
    {
        public TreeNodeMatchStatus Status { get; set; }
        public string Key { get; set; } = "";
        public List<string> MatchingKeys { get; set; } = new List<string>();
    }
}
