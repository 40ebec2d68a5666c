/*
 * Contract for a ranking list cell that fills itself from one entry and its index.
 */
using Utility;

namespace Lobby
{
    public interface IOverallRankingItem
    {
        void ConfigureCell(OverallRankItemInfo info, int cellIndex);
    }
}
