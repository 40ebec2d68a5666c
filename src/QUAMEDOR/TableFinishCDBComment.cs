/*
 * Handles the end-of-table settlement packet. On success with a player list, it clears six load
 * flags, stores the packet and finds the local player's ResultType. It then plays the victory or
 * defeat sequence, whose callback starts WaitAsync. WaitAsync vibrates, waits one second and
 * raises TableResult with only the local player's entry. TableInitInfo is cleared on the error
 * path and on the null-player path.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;
using Utility;

namespace QUAMEDOR
{
    public class TableFinishCDBComment : IPacketHandler
    {

        public void Process(JObject data)
        {
            var info = data.ToObject<TableFinishCDB>();
            if (info.e == 0 && info.ErrString == "")
            {
                // 防禦性檢查：後端未帶 Players 時略過結算流程，避免 NRE 殺死整個訊息消化 task
                if (info.Players == null)
                {
                    Debug.LogError(
                        "[TableFinishCDBComment] Players 為 null，略過結算流程");
                    GameData.Inst.TableInitInfo = null;
                    return;
                }

                //通關結算
                GameData.Inst.MiddleLoadGameData1P = false;
                GameData.Inst.MiddleLoadGameData2P = false;
                GameData.Inst.BottomLoadGameData1P = false;
                GameData.Inst.BottomLoadGameData2P = false;
                GameData.Inst.TopLoadGameData1P = false;
                GameData.Inst.TopLoadGameData2P = false;
                // Stored before any sequence starts, so later handlers can read the full
                // settlement.
                GameData.Inst.TableFinishCDB = info;

                // 以 Players 內「自己」的 ResultType 為權威判定結算面板。
                int resultType = 0;
                bool foundSelf = false;
                foreach (var p in info.Players)
                {
                    // The loop does not break, so if the account appears twice the last match
                    // wins.
                    if (p.Account == GameData.Inst.UserPlayerData.Account)
                    {
                        resultType = p.ResultType;
                        foundSelf = true;
                    }
                }
                if (!foundSelf)
                {
                    Debug.LogError($"[TableFinishCDBComment] Players 內找不到自己（self={GameData.Inst.UserPlayerData?.Account}），resultType 退回 0 走敗北畫面");
                }

                // 1 plays victory, while 0 and 2 play defeat. Any other value, such as 3, plays
                // nothing but still reaches OnResultShown below.
                switch (resultType)
                {
                    case 1:
                        GameCreate.Inst.CloneSocietiesVictory(() =>
                        {
                            WaitAsync(info.Players).Forget();
                        });
                        break;
                    case 0:
                    case 2:
                        // 敗北（類型 2 亦歸敗北）
                        GameCreate.Inst.CloneSocietiesDefeat(() =>
                        {
                            WaitAsync(info.Players).Forget();
                        });
                        break;
                    default:
                        Debug.LogError($"[TableFinishCDBComment] 未處理的 ResultType={resultType}，結算演出未觸發");
                        break;
                }

                // Season 結算 visual 已觸發
                SeasonSettlementBuffer.OnResultShown();
            }
            else
            {
                var str = $"E:{info.e}||ErrString:{info.ErrString}";
                TipEvent.Trigger(TipEventType.Fade, str);
            }

            // Clears TableInitInfo after a success or an error; the null-player branch clears it
            // before its early return.
            GameData.Inst.TableInitInfo = null;
        }

        /// <summary>
        /// 通關結算
        /// </summary>
        private async UniTaskVoid WaitAsync(List<CDBPlayer> playersCDB)
        {
            // BattleScope's token ties the wait to the current battle.
            var ct = BattleScope.Token;
            VibrationEvent.Trigger(VibrationEventType.NormalVibrate, 0.5f, 20f);

            // SuppressCancellationThrow yields true on cancellation, and the method then returns
            // without raising the result.
            if (await UniTask.Delay(1000, cancellationToken: ct).SuppressCancellationThrow()) return;

            List<Player> players = new List<Player>();
            foreach (var player in playersCDB)
            {
                // Only the local player's entry is passed on; other players are dropped.
                if(player.Account == GameData.Inst.UserPlayerData.Account)
                {
                    Player tmpPlayer = new Player();
                    tmpPlayer.Account = player.Account;
                    tmpPlayer.ResultType = player.ResultType;
                    // Shares the same Awards list rather than copying its items.
                    tmpPlayer.Awards = player.Awards;
                    players.Add(tmpPlayer);
                }
            }

            TableEvent.Trigger(TableEventType.TableResult,0f,players: players);
        }
    }



    [System.Serializable]
    public class TableFinishCDB
    {
        public int e = 0;
        public int TableID = 0;
        public long CreateTime = 0;
        public long StartTime = 0;
        public long EndTime = 0;
        public int TableRoundCount = 0;
        public string ErrString = "";
        public List<CDBPlayer> Players = new List<CDBPlayer>();
        public long Damage = -1;
    }

    [System.Serializable]
    public class CDBPlayer
    {
        public int ResultType = 0;
        public string Account = "";
        public List<ResultAward> Awards = new List<ResultAward>();
    }
}
