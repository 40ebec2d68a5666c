namespace Utility
{
    /// <summary>MatchType of a card game list entry: 5 is the ranked battle (the type the fight setting and the prize list compare).</summary>
    public enum GameRecordMatchType
    {
        BattleRank = 5
    }
}
