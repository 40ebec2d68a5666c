namespace Utility
{
    /// <summary>Match kinds of a table; the PvP ones get bot names.</summary>
    public enum MatchType
    {
        eMatchType_Horizontal = 0,
        eMatchType_MultiHorizontal = 1,
        eMatchType_Group = 5,
        eMatchType_MultiGroup = 8,
        eMatchType_Private = 20,
        eMatchType_RightNowNew = 21
    }
}
