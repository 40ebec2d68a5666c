/*
 * Handles the club race group form of the table finish packet. It rejects error replies, resets
 * the load flags, stores the finish info, records the player's own race group result once, and
 * plays a defeat, victory or tie animation. The animation's callback starts WaitAsync, which waits
 * two seconds, shows the pass experience tip and then opens the race group result data panel.
 * BattleScope.Token is read once in WaitAsync and checked again in each later callback, so leaving
 * the battle stops the rest. Win, loss or tie comes from TableFinishComment.GetSelfFinalResult, so
 * both finish handlers rank a packet the same way.
 */
using System;
using Newtonsoft.Json.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace QUAMEDOR
{
    public class TableFinishCRGComment : IPacketHandler
    {
        /// <summary>
        /// ResultType numbering as returned by GetSelfFinalResult: 0 defeat, 1 victory, 2 tie;
        /// ToOutcome converts it to a different numbering.
        /// </summary>
        private const int RESULT_TYPE_DEFEAT = 0;
        private const int RESULT_TYPE_VICTORY = 1;
        private const int RESULT_TYPE_TIE = 2;
        /// <summary>
        /// Tables with fewer rounds than this skip the result animation and so never reach
        /// WaitAsync, though TableFinishArrived still fires.
        /// </summary>
        private const int MIN_TABLE_ROUND_COUNT = 2;
        private const int FAST_TIP_DELAY_MS = 2000;

        public void Process(JObject data)
        {
            TableFinish info = data.ToObject<TableFinish>();
            // A non-zero e or any non-empty ErrString aborts. TableInitInfo is cleared on every
            // exit path.
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                string ceShiMsg = $"E:{info.e}||ErrString:{info.ErrString}";
                TipEvent.Trigger(TipEventType.Fade, ceShiMsg);
                GameData.Inst.TableInitInfo = null;
                return;
            }

            // Both lists are needed: Players for the own-account lookup and TableResults for the
            // fallback win count in GetSelfFinalResult.
            if (info.Players == null || info.TableResults == null)
            {
                Debug.LogError("[TableFinishCRGComment] Players／TableResults 為 null，略過結算流程");
                GameData.Inst.TableInitInfo = null;
                return;
            }

            // All six top, middle and bottom load flags for both sides are cleared only on a valid
            // finish.
            GameData.Inst.MiddleLoadGameData1P = false;
            GameData.Inst.MiddleLoadGameData2P = false;
            GameData.Inst.BottomLoadGameData1P = false;
            GameData.Inst.BottomLoadGameData2P = false;
            GameData.Inst.TopLoadGameData1P = false;
            GameData.Inst.TopLoadGameData2P = false;
            // Bot names are replaced before the info is stored, so anything reading
            // TableFinishInfo sees the replaced names.
            info.ApplyBotNames();
            GameData.Inst.TableFinishInfo = info;
            // Takes the raw JObject as well, because the own entry is deserialized a second time
            // as a ClubRaceGroupResult rather than a Player.
            AcceptRaceResult(data, info);
            if (!TutorialData.Inst.IsTutorial)
            {
                SoundEvent.Trigger(SoundEventType.Play, SceneType.Qualifying, SoundStateType.Normal);
            }

            // Computed again here; AcceptRaceResult derived the same value on its own.
            int finalResult = GetSelfFinalResult(info);

            //新增圈數不足，直接pass
            if (info.TableRoundCount >= MIN_TABLE_ROUND_COUNT)
            {
                switch (finalResult)
                {
                    case RESULT_TYPE_DEFEAT:
                        // The lambda reads GameData.Inst.TableResultInfo when the animation calls
                        // it back, not at this point.
                        GameCreate.Inst.CloneClubRaceGroupDefeat(
                            () => { WaitAsync(GameData.Inst.TableResultInfo).Forget(); });
                        break;

                    case RESULT_TYPE_VICTORY:
                        GameCreate.Inst.CloneClubRaceGroupVictory(
                            () => { WaitAsync(GameData.Inst.TableResultInfo).Forget(); });
                        break;

                    case RESULT_TYPE_TIE:
                        GameCreate.Inst.CloneClubRaceGroupTie(
                            () => { WaitAsync(GameData.Inst.TableResultInfo).Forget(); });
                        break;

                    default:
                        // Reached only if the packet's own ResultType is outside 0, 1 and 2; no
                        // animation plays, but the finish event below still fires.
                        Debug.LogError($"[TableFinishCRGComment] 未處理的 ResultType={finalResult}，結算演出未觸發");
                        break;
                }
            }

            TableEvent.Trigger(TableEventType.TableFinishArrived);
            GameData.Inst.TableInitInfo = null;
        }

        private static void AcceptRaceResult(JObject data, TableFinish info)
        {
            // Only the entry whose Account equals the signed-in account is used, and the loop ends
            // at the first match.
            string self = GameData.Inst.UserPlayerData.Account;
            // A missing or non-array Players field leaves the race group result unrecorded without
            // any error.
            if (!(data["Players"] is JArray players))
            {
                return;
            }

            foreach (JToken item in players)
            {
                if (!(item is JObject playerObj) || (string)playerObj["Account"] != self)
                {
                    continue;
                }

                // Fields come from the raw player object; ResultID and Outcome are then
                // overwritten from the table.
                ClubRaceGroupResult result = playerObj.ToObject<ClubRaceGroupResult>();
                result.ResultID = info.TableID;   // 桌結果包：ResultID = TableID
                // For example, a final result of 0 (defeat) is stored as Outcome 2.
                result.Outcome = ToOutcome(GetSelfFinalResult(info));
                if (!CacheData.Inst.TryAcceptClubRaceGroupResult(result))
                {
                    return;  // 重複包丟棄，不動 Inst、不廣播
                }
                Lobby.SocietiesRaceGroupDefine.ApplyResult(result);
                ClubRaceGroupResultEvent.Trigger(ClubRaceGroupResultEventType.Received, result);
                return;
            }
        }

        /// <summary>final resultType(0敗/1勝/2平) → 社交組 Outcome(1勝/2敗/3平)。</summary>
        private static int ToOutcome(int resultType)
        {
            // Any value other than 0 or 1, including an unexpected code such as 5, becomes 3.
            switch (resultType)
            {
                case 0: return 2;
                case 1: return 1;
                default: return 3;
            }
        }

        public static int GetSelfFinalResult(TableFinish info)
        {
            // Delegating keeps this handler and TableFinishComment ranking the same packet
            // identically.
            return TableFinishComment.GetSelfFinalResult(info);
        }

        private async UniTaskVoid WaitAsync(TableResult info)
        {
            // Captured once; the delay and every later callback test this same token.
            var token = BattleScope.Token;
            // 2 秒快捷提示；中途離戰則整段取消
            if (await UniTask.Delay(FAST_TIP_DELAY_MS, cancellationToken: token).SuppressCancellationThrow())
            {
                return;
            }

            // Skipped in record mode or when no table result is available; the result data panel
            // below still opens.
            if (info?.Players != null && !CacheData.Inst.EnterRecord)
            {
                string self = GameData.Inst.UserPlayerData.Account;
                foreach (Player player in info.Players)
                {
                    if (player.Account != self)
                    {
                        continue;
                    }

                    // If the own entry has no pass ticket, no tip is shown.
                    NormalPassTicketInfo ticket = player.FindNormalPassTicket();
                    if (ticket == null)
                    {
                        break;
                    }

                    int showTipLv = ticket.ExpLv;
                    // For example, 300 gained of 300 shows the localized text instead of 300/300,
                    // while 120 of 300 shows 120/300.
                    string showTip = ticket.ExpGained >= ticket.ExpDailyMax
                        ? LocalizationMGR.Inst.GetLocalizedString("8370")
                        : $"{ticket.ExpGained}/{ticket.ExpDailyMax}";
                    // A multiplier of 1 or less is sent as 0; 1.5 is sent as 1.5.
                    float showBonus = ticket.ExpUpStateValue > 1f ? ticket.ExpUpStateValue : 0f;
                    BaseCreate.Inst.CloneFastTip(() =>
                    {
                        // The fast tip is created later, so the battle may already have ended when
                        // this runs.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        FastTipEvent.Trigger(FastTipEventType.SetExp, showTip, showTipLv, showBonus);
                    });

                    break;
                }
            }

            // Runs before the cancellation check below, so it is signalled even if the battle
            // ended after the delay.
            SeasonSettlementBuffer.OnResultShown();
            if (token.IsCancellationRequested)
            {
                return;
            }

            GameCreate.Inst.CloneClubRaceGroupResultData(() =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                ClubRaceGroupResultDataEvent.Trigger(ClubRaceGroupResultDataEventType.TableResultSetData);
            });
        }
    }
}
