namespace Game.Network.NetScok
{
    /// <summary>The server's rank statistics reply shown by the season rank canvas. Nothing reads its fields yet.</summary>
    public class PacketRankStatisticsACK
    {
    }
}
