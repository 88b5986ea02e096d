namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>Outcome of looking up a tree node by its text.</summary>
    public enum TreeNodeMatchStatus
    {
        NotFound,
        Found,
        MultipleMatches
    }
}
