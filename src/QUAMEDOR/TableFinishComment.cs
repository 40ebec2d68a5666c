/*
 * Handles the table finish packet for the qualifying and friend PK flows. Card game types NULL,
 * PVE and CRG are ignored, and an error reply ends the battle and returns to the lobby. A valid
 * reply stores the finish info and plays a defeat, victory or tie animation whose callback starts
 * WaitAsync. After a cancellable two-second delay, WaitAsync shows the pass experience tip and
 * raises the qualifying result data event. GetSelfFinalResult reads the player's own ResultType,
 * falls back to counting per-round wins, and is reused by TableFinishCRGComment. TableFinish and
 * TableResultInfo are the payload shapes the packet is deserialized into.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Localization;
namespace QUAMEDOR
{
    public class TableFinishComment : IPacketHandler
    {

        /// <summary>
        /// Public so other code compares against the same values; GetSelfFinalResult also uses
        /// VICTORY to count round wins.
        /// </summary>
        public const int RESULT_TYPE_DEFEAT = 0;    //      敗
        public const int RESULT_TYPE_VICTORY = 1;   //      勝
        public const int RESULT_TYPE_TIE = 2;       //      平手

        public void Process(JObject data)
        {
            // For these types every piece of state stays untouched, including TableInitInfo.
            if (CacheData.Inst.GetCardGameType() == CardGameType.NULL ||
                CacheData.Inst.GetCardGameType() == CardGameType.PVE ||
                CacheData.Inst.GetCardGameType() == CardGameType.CRG)
            {
                return;
            }
            TableFinish info = data.ToObject<TableFinish>();
            // ErrString must be exactly empty; a null message also takes the error branch.
            if (info.e == 0 && info.ErrString == "")
            {
                // All six top, middle and bottom load flags for both sides are reset on a valid
                // finish.
                GameData.Inst.MiddleLoadGameData1P = false;
                GameData.Inst.MiddleLoadGameData2P = false;
                GameData.Inst.BottomLoadGameData1P = false;
                GameData.Inst.BottomLoadGameData2P = false;
                GameData.Inst.TopLoadGameData1P = false;
                GameData.Inst.TopLoadGameData2P = false;
                // Bot names are replaced before the info is stored in GameData.
                info.ApplyBotNames();
                GameData.Inst.TableFinishInfo = info;
                if (CacheData.Inst.GetCardGameType() == CardGameType.Zone)
                {
                    // Only the Zone type syncs the player's own score from the finish Players
                    // list.
                    TableResultComment.SyncSelfScoreAfterSettlement(CardGameType.Zone, info.Players);
                }

                if (!TutorialData.Inst.IsTutorial)
                {
                    SoundEvent.Trigger(SoundEventType.Play, SceneType.Qualifying, SoundStateType.Normal);
                }

                int finalResult = GetSelfFinalResult(info);

                //新增圈數不足，直接pass
                if (info.TableRoundCount >= 2)
                {
                    // Set from the init packet's FriendInviterAccount; friend PK tables use the
                    // FriendPK variant of each animation.
                    bool isFriendPK = GameData.Inst.IsFriendPK;

                    //勝敗平
                    if (finalResult == RESULT_TYPE_DEFEAT)
                    {
                        if (isFriendPK)
                        {
                            // Passes the finish info itself plus TableResultInfo as read when the
                            // animation calls back; WaitAsync uses the latter as the last round
                            // for the ticket fallback.
                            GameCreate.Inst.CloneFriendPKQualifyingDefeat(
                            () => { WaitAsync(info, GameData.Inst.TableResultInfo).Forget(); });
                        }
                        else
                        {
                            GameCreate.Inst.CloneQualifyingDefeat(
                           () => { WaitAsync(info, GameData.Inst.TableResultInfo).Forget(); });
                        }
                    }
                    else if (finalResult == RESULT_TYPE_VICTORY)
                    {
                        if (isFriendPK)
                        {
                            GameCreate.Inst.CloneFriendPKQualifyingVictory(
                            () => { WaitAsync(info, GameData.Inst.TableResultInfo).Forget(); });
                        }
                        else
                        {
                            GameCreate.Inst.CloneQualifyingVictory(
                            () => { WaitAsync(info, GameData.Inst.TableResultInfo).Forget(); });
                        }
                    }
                    else if (finalResult == RESULT_TYPE_TIE)
                    {
                        if (isFriendPK)
                        {
                            GameCreate.Inst.CloneFriendPKQualifyingTie(
                           () => { WaitAsync(info, GameData.Inst.TableResultInfo).Forget(); });
                        }
                        else
                        {
                            GameCreate.Inst.CloneQualifyingTie(
                           () => { WaitAsync(info, GameData.Inst.TableResultInfo).Forget(); });
                        }
                    }
                }

                TableEvent.Trigger(TableEventType.TableFinishArrived);
            }
            else
            {
                // 桌結算錯誤：結束整場戰鬥後回大廳
                TableResultComment.SettlementErrorBackToLobby("table|finish", info.e, info.ErrString);
            }

            // Cleared on both the success and error paths, but not for the ignored game types
            // above.
            GameData.Inst.TableInitInfo = null;
        }

        public static int GetSelfFinalResult(TableFinish info)
        {
            string self = GameData.Inst.UserPlayerData.Account;

            //以 Players.ResultType 為準（finish 自帶、與逐局結果同源）
            if (info.Players != null)
            {
                // The first Players entry with the own account decides, and its ResultType is
                // returned as is.
                foreach (var l in info.Players)
                {
                    if (l.Account == self)
                    {
                        return l.ResultType;
                    }
                }
            }

            //fallback：Players 意外含不到自己 → 由逐局勝方數自算
            Debug.LogError($"[TableFinishComment] Players 內找不到自己（self={self}），改用逐局統計");

            // Fallback: every round entry with ResultType 1 adds one win to that account.
            var winCount = new Dictionary<string, int>();
            if (info.TableResults != null)
            {
                foreach (var round in info.TableResults)
                {
                    if (round?.Players == null)
                    {
                        continue;
                    }

                    foreach (var p in round.Players)
                    {
                        if (p.ResultType == RESULT_TYPE_VICTORY)
                        {
                            winCount.TryGetValue(p.Account, out int c);
                            winCount[p.Account] = c + 1;
                        }
                    }
                }
            }
            //逐局勝方數計分，最後為result type
            winCount.TryGetValue(self, out int selfWins);
            // Best win count among all other accounts; with no rounds both counts stay 0 and the
            // result is a tie.
            int otherMaxWins = 0;
            foreach (var kv in winCount)
            {
                if (kv.Key != self && kv.Value > otherMaxWins)
                {
                    otherMaxWins = kv.Value;
                }
            }

            // For example, own wins 2 against opponents with 1 and 2 gives otherMaxWins 2 and a
            // tie; own 3 against a best of 2 gives victory.
            if (selfWins > otherMaxWins)
            {
                return RESULT_TYPE_VICTORY;
            }

            if (selfWins < otherMaxWins)
            {
                return RESULT_TYPE_DEFEAT;
            }

            return RESULT_TYPE_TIE;
        }
        /// <summary>
        /// Prefers the ticket from the finish Players, and looks in the last round's Players only
        /// if that yields none.
        /// </summary>
        private static Utility.NormalPassTicketInfo FindSelfPassTicket(TableFinish finish, TableResult lastRound)
        {
            string self = GameData.Inst.UserPlayerData.Account;
            var ticket = FindSelfPassTicket(finish?.Players, self);
            return ticket ?? FindSelfPassTicket(lastRound?.Players, self);
        }

        private static Utility.NormalPassTicketInfo FindSelfPassTicket(List<Player> players, string self)
        {
            if (players == null)
            {
                return null;
            }

            foreach (Player player in players)
            {
                // Null entries are skipped; the first entry with the own account returns its
                // ticket, even a null one, which sends the caller to the last round.
                if (player == null || player.Account != self)
                {
                    continue;
                }
                return player.FindNormalPassTicket();
            }
            return null;
        }

        private async UniTaskVoid WaitAsync(TableFinish finish, TableResult lastRound)
        {
            // Captured once; the delay and both tip callbacks test this token.
            var token = BattleScope.Token;
            // 前端延遲 2 秒（中途離戰則整段取消）
            if (await UniTask.Delay(2000, cancellationToken: token).SuppressCancellationThrow())
            {
                return;
            }

            // Record mode shows no experience tip.
            var ticket = CacheData.Inst.EnterRecord
                ? null
                : FindSelfPassTicket(finish, lastRound);


            if (ticket != null)
            {
                int showTipLv = ticket.ExpLv;
                // A multiplier above 1 is shown; anything else is sent as 0.
                float showBouns = 0f;
                if (ticket.ExpUpStateValue > 1f)
                {
                    showBouns = ticket.ExpUpStateValue;
                }

                // Reaching the daily cap shows localized text instead of the gained/max pair; 80
                // of 200 would show 80/200.
                if (ticket.ExpGained >= ticket.ExpDailyMax)
                {
                    BaseCreate.Inst.CloneFastTip(() =>
                    {
                        // The fast tip is created later, so the battle may already have ended when
                        // this runs.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        // A null localized string is replaced by an empty one.
                        var tip = LocalizationMGR.Inst.GetLocalizedString("8370") ?? "";
                        FastTipEvent.Trigger(FastTipEventType.SetExp, tip, showTipLv, showBouns);
                    });
                }
                else
                {
                    var tip = $"{ticket.ExpGained}/{ticket.ExpDailyMax}";

                    BaseCreate.Inst.CloneFastTip(() =>
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        FastTipEvent.Trigger(FastTipEventType.SetExp, tip, showTipLv, showBouns);
                    });
                }
            }

            // Once the delay has completed, these two calls run without another cancellation
            // check.
            SeasonSettlementBuffer.OnResultShown();
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.QualifyingTableResultSetData);
        }
    }
    /// <summary>
    /// Payload of the table finish packet. Both finish handlers deserialize into it and store it in
    /// GameData.Inst.TableFinishInfo.
    /// </summary>
    [Serializable]
    public class TableFinish
    {

        public int e;                                   //   0: 沒有錯誤, 1:Token驗證錯誤, 2:Account不存在, 3:Channel不存在, 4:ChannelAccount不存在, 5:AccountRoom不存在, 100:不合法的時間變化
        public int MatchType;                         //  動畫狀態
        public int ResultMode;                         //  結算類型
        public string ErrString = "";                   //   錯誤訊息
        public int ZoneID;                             //   區域編號
        public PlayerRecord PlayerRecord;               //   玩家結算資訊
        public int RoomID;                             //   房間編號
        public string TableName = "";                   //   桌子名稱
        public string TableGroup = "";                  //   桌子群組編號(組隊分配使用)
        public int TableID;                             //   桌子編號
        public int SeasonID;                            //   桌子所屬賽季編號
        public long CreateTime;                         //   桌子創建時間
        public long StartTime;                          //   桌子開始時間
        public long EndTime;                            //   桌子結束時間
        /// <summary>
        /// Both finish handlers need at least 2 here to play the result animation.
        /// </summary>
        public int TableRoundCount;                     //   桌子累積局數
        /// <summary>
        /// GetSelfFinalResult's fallback counts round wins from these entries.
        /// </summary>
        public List<TableResultInfo> TableResults = new List<TableResultInfo>(); // 逐局結果列表
        /// <summary>
        /// Source of each player's final ResultType and of the pass ticket looked up first.
        /// </summary>
        public List<Player> Players = new List<Player>(); // 玩家資訊(累積分數)
        /// <summary>
        /// Replaces bot names in the final list and in every non-null round, then calls EndMatch
        /// once after all of them.
        /// </summary>
        public void ApplyBotNames()
        {
            BotNickNameTool.ApplyFinish(TableID, Players);
            if (TableResults != null)
            {
                foreach (var round in TableResults)
                {
                    if (round != null)
                    {
                        BotNickNameTool.ApplyFinish(TableID, round.Players);
                    }
                }
            }
            BotNickNameTool.EndMatch();
        }
    }

    public class PlayerRecord
    {
    }

    /// <summary>
    /// One round's entry in TableResults; a player with ResultType 1 here counts as a round win.
    /// </summary>
    [Serializable]
    public class TableResultInfo
    {

        public int MatchType;                          //   動畫狀態
        public int ResultMode;                          //   結算類型
        public List<Player> Players = new List<Player>();    // 玩家列表
    }
}
