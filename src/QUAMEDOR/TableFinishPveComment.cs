/*
 * Handles the PVE table finish packet. A valid reply is stored in GameData, chooses a victory or
 * defeat animation from the player's own ResultType, and tells SeasonSettlementBuffer whether the
 * battle result must wait. The animation's callback runs WaitAsync, which vibrates and then waits
 * either a fixed delay or for skill playback. It then raises a TableResult event carrying only the
 * player's own entry. The Monster type stores the info but plays nothing, and every path clears
 * TableInitInfo.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Utility;

namespace QUAMEDOR
{
    public class TableFinishPveComment : IPacketHandler
    {
        /// <summary>
        /// Used when the battle is a tutorial or is neither KillBoss nor NeverForget.
        /// </summary>
        private const int LegacyResultDelayMs = 1000;

        public void Process(JObject data)
        {
            TableFinishPve info = data.ToObject<TableFinishPve>();
            if (info.e == 0 && info.ErrString == "")
            {
                // Processing stops here, and TableFinishPve is not stored in this case.
                if (info.Players == null)
                {
                    UnityEngine.Debug.LogError("[TableFinishPveComment] Players 為 null，略過結算流程");
                    GameData.Inst.TableInitInfo = null;
                    return;
                }

                GameData.Inst.MiddleLoadGameData1P = false;
                GameData.Inst.MiddleLoadGameData2P = false;
                GameData.Inst.BottomLoadGameData1P = false;
                GameData.Inst.BottomLoadGameData2P = false;
                GameData.Inst.TopLoadGameData1P = false;
                GameData.Inst.TopLoadGameData2P = false;
                // Stored before the Monster check, so that type still keeps the finish data.
                GameData.Inst.TableFinishPve = info;
                if (CacheData.Inst.GetCardGameType() == CardGameType.Monster)
                {
                    UnityEngine.Debug.LogWarning("[TableFinishPveComment] 怪物測試場已由 table|result 開結算，略過 finishPVE");
                    GameData.Inst.TableInitInfo = null;
                    return;
                }

                // Defaults to 0, so a missing own entry plays the defeat animation; if the account
                // appears more than once, the last entry wins.
                int result = 0;
                foreach (PvePlayer player in info.Players)
                {
                    if (player.Account == GameData.Inst.UserPlayerData.Account)
                    {
                        result = player.ResultType;
                    }
                }

                // KillBoss and NeverForget use the Main variants of the animations.
                bool isMain = CacheData.Inst.GetCardGameType() == CardGameType.KillBoss ||
                              CacheData.Inst.GetCardGameType() == CardGameType.NeverForget;

                switch (result)
                {
                    case 1:
                        if (isMain)
                        {
                            GameCreate.Inst.CloneMainVictory(() => { WaitAsync(info.Players).Forget(); });
                        }
                        else
                        {
                            GameCreate.Inst.CloneVictory(() => { WaitAsync(info.Players).Forget(); });
                        }
                        break;
                    // Both 0 and 2 show the defeat animation; there is no tie animation here.
                    case 0:
                    case 2:
                        if (isMain)
                        {
                            GameCreate.Inst.CloneMainDefeat(() => { WaitAsync(info.Players).Forget(); });
                        }
                        else
                        {
                            GameCreate.Inst.CloneDefeat(() => { WaitAsync(info.Players).Forget(); });
                        }
                        break;
                    default:
                        UnityEngine.Debug.LogError($"[TableFinishPveComment] 未處理的 ResultType={result}，結算演出未觸發");
                        break;
                }

                // Runs right after the animation is requested, not after it finishes, and also for
                // unhandled result types.
                if (isMain && !TutorialData.Inst.IsTutorial)
                {
                    SeasonSettlementBuffer.DeferResult();//代表要等切完賽季才能顯示戰鬥結果
                }
                else
                {
                    SeasonSettlementBuffer.OnResultShown();//表示可以顯示戰鬥結果
                }
            }
            else
            {
                // An error reply only shows a fading tip with the code and message; no animation
                // or buffer call happens.
                string ceShiMsg = $"E:{info.e}||ErrString:{info.ErrString}";
                TipEvent.Trigger(TipEventType.Fade, ceShiMsg);
            }

            GameData.Inst.TableInitInfo = null;
        }

        private async UniTaskVoid WaitAsync(List<PvePlayer> playersPVE)
        {
            var token = BattleScope.Token;
            VibrationEvent.Trigger(VibrationEventType.Always, 0.5f, 20);

            //教學與一般玩法維持 1000ms 延遲；主線戰鬥改為等待技能演出結束
            if (await WaitBeforeResultAsync(token))
            {
                return;
            }

            // table|result 當場已顯示勝敗，此處只保留後續流程需要的單筆結算資料。
            List<Player> resultData = new List<Player>();

            // Each PvePlayer with the own account becomes one Player carrying Account, ResultType
            // and Awards; all other entries are dropped.
            foreach (PvePlayer info in playersPVE)
            {
                if (info.Account == GameData.Inst.UserPlayerData.Account)
                {
                    Player resultPlayer = new Player();
                    resultPlayer.Account = info.Account;
                    resultPlayer.ResultType = info.ResultType;
                    resultPlayer.Awards = info.Awards;

                    resultData.Add(resultPlayer);
                }
            }

            TableEvent.Trigger(TableEventType.TableResult, 0f, resultData);
        }

        /// <summary>
        /// 戰敗/勝利畫面出現前的等待：教學或非主線玩法 → 1000ms 延遲；
        /// 主線戰鬥 → 等待技能演出結束（HP 歸零結束則不等待）。
        /// 回傳 true 表示已取消，呼叫端應中止後續流程。
        /// </summary>
        private static async UniTask<bool> WaitBeforeResultAsync(CancellationToken token)
        {
            // Same condition as isMain in Process, with the added requirement of not being in a
            // tutorial.
            bool useSkillWait = !TutorialData.Inst.IsTutorial
                && (CacheData.Inst.GetCardGameType() == CardGameType.KillBoss
                    || CacheData.Inst.GetCardGameType() == CardGameType.NeverForget);
            if (!useSkillWait)
            {
                // SuppressCancellationThrow yields true when the delay was cancelled, so no
                // exception reaches WaitAsync.
                return await UniTask.Delay(LegacyResultDelayMs, cancellationToken: token).SuppressCancellationThrow();
            }

            // Returning the token's state keeps a cancellation made before this point stopping the
            // caller.
            if (TableResultComment.IsHpZeroEnd(GameData.Inst.TableResultInfo))
            {
                return token.IsCancellationRequested;
            }

            return await CustomizationSkillBase.WaitPlayingSkillsAsync(2000, token);
        }
    }

    /// <summary>
    /// Payload of the PVE finish packet, stored in GameData.Inst.TableFinishPve.
    /// </summary>
    [Serializable]
    public class TableFinishPve
    {
        public int e;                                   // 0: 沒有錯誤, 1:Token驗證錯誤, 2:Account不存在, 3:Channel不存在, 4:ChannelAccount不存在, 5:AccountRoom不存在, 100:不合法的時間變化
        public string ErrString = "";                   // 錯誤訊息
        public int TableID;                             // 桌子編號
        public List<PvePlayer> Players = new List<PvePlayer>(); // 玩家資訊
        public long CreateTime;                         // 桌子創建時間
        public long StartTime;                          // 桌子開始時間
        public long EndTime;                            // 桌子結束時間
        public int TableRoundCount;                     // 桌子累積局數
    }

    [Serializable]
    public class PvePlayer
    {
        /// <summary>
        /// 1 plays the victory animation; 0 and 2 play defeat.
        /// </summary>
        public int ResultType;             //      結算結果
        public string Account = "";                     //   玩家帳號, 類型=字串
        /// <summary>
        /// Copied into the Player sent with the TableResult event.
        /// </summary>
        public List<ResultAward> Awards = new List<ResultAward>(); //結束獎勵
    }
}
