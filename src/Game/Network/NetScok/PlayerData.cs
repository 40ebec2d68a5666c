namespace Game.Network.NetScok
{
    /// <summary>A player row of the season rank lists (climbers, goal clears). Nothing reads its fields yet.</summary>
    public class PlayerData
    {
    }
}
