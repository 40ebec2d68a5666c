namespace Utility
{
    /// <summary>MatchType of a card game list entry: 1 is the rank battle.</summary>
    public enum GameRecordMatchType
    {
        BattleRank = 1
    }
}
