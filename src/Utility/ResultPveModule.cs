/*
 * Handles a PVE round result. It always raises the table-result events. If rounds remain and the
 * local player did not lose, it asks the battle plot to check its end condition and wait for the
 * next round.
 */
using QUAMEDOR;

namespace Utility
{
    /// <summary>
    /// PVE 模式結算模塊
    /// </summary>
    public class ResultPveModule
    {
        private const int ResultTypeDefeat = 0;

        public void Module(TableResult info)
        {
            GameEvent.Trigger(GameEventType.TableResult, QuitRoomType.Null, tableResult: info);
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.TableResultSetData, info.Players);

            if (info.CurRoundCount >= info.MaxRoundCount)
            {
                return;
            }
            
            foreach (var player in info.Players)
            {
                if (player.Account == GameData.Inst.UserPlayerData.Account &&
                    player.ResultType != ResultTypeDefeat)
                {
                    BattlePlotEvent.Trigger(BattlePlotEventType.CheckEndCondition, isWaitToNext: true);
                    return;
                }
            }
        }
    }
}
