/*
 * Processes the battle result packet and provides helpers used around settlement. On success
 * Process clears the six load flags, fills bot nicknames, backfills victory poses, stores the
 * result, reports it to analytics, hands it to the module for its MatchType and plays the result
 * music; on failure it goes through SettlementErrorBackToLobby. Either way TableInitInfo is
 * cleared last, so the victory-pose backfill, which reads it, has to run first. Week boss results
 * with rounds remaining also schedule a delayed UserNext.
 */
using System;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace QUAMEDOR
{
    public class TableResultComment : IPacketHandler
    {
        /// <summary>每週 Boss 結算後延遲自動推進下一關（觀看紀錄中則不送 `UserNext`）。</summary>
        const int WeekBossUserNextDelayMs = 3000;
        /// <summary>
        /// ResultMode values: 0 is a normal end, 2 a give-up; the HP-zero checks only count mode 0.
        /// </summary>
        public const int ResultModeNormal = 0;
        public const int ResultModeGiveup = 2;

        /// <summary>結算為 HP 歸零而非正常輪數結束。</summary>
        public static bool IsHpZeroEnd(TableResult tr)
        {
            // Example: a normal-mode result with one player at HP 0 returns true; the same HP
            // under give-up mode returns false.
            if (tr?.Players == null) return false;
            if (tr.ResultMode != ResultModeNormal) return false;
            return tr.Players.Exists(item => item != null && item.HP <= 0f);
        }

        /// <summary>
        /// Per-player form of IsHpZeroEnd; a null result or player gives false.
        /// </summary>
        public static bool IsHpZeroDead(TableResult tr, Player player)
        {
            return tr != null
                && tr.ResultMode == ResultModeNormal
                && player != null
                && player.HP <= 0f;
        }

        public void Process(JObject data)
        {
            TableResult info = data.ToObject<TableResult>();

            if (info.e == 0 && info.ErrString == "")
            {
                Singleton<GameData>.Inst.MiddleLoadGameData1P = false; Singleton<GameData>.Inst.MiddleLoadGameData2P = false;
                Singleton<GameData>.Inst.BottomLoadGameData1P = false; Singleton<GameData>.Inst.BottomLoadGameData2P = false;
                Singleton<GameData>.Inst.TopLoadGameData1P = false; Singleton<GameData>.Inst.TopLoadGameData2P = false;
                BotNickNameTool.ApplyByAccount(info.Players);
                // Must run before TableInitInfo is cleared at the end of Process, because the
                // second fallback reads it.
                BackfillVictoryPoseIDs(info);
                Singleton<GameData>.Inst.TableResultInfo = info;
                AnalyticsBattleTracker.OnTableResult(info);

                switch (info.MatchType)
                {
                    case CardGameType.Rank:
                    case CardGameType.WeekBoss:
                        // Each Rank or WeekBoss result is appended to TableResultList; other types
                        // are not added.
                        Singleton<GameData>.Inst.TableResultList.Add(info);
                        ResultRankModule _ResultRankModule = new ResultRankModule();
                        _ResultRankModule.Module(info);
                        // A week boss round with rounds still to come asks for the next one.
                        if (info.MatchType == CardGameType.WeekBoss && info.CurRoundCount < info.MaxRoundCount)
                            SendWeekBossUserNextAsync(info).Forget();
                        break;
                    case CardGameType.Normal:
                    case CardGameType.SpecialTraining:
                    case CardGameType.Mix:
                    case CardGameType.ConsumeRound:
                        // Of the four types sharing ResultModule, only Normal writes back the
                        // player's score here.
                        if (info.MatchType == CardGameType.Normal)
                            SyncSelfScoreAfterSettlement(info.MatchType, info.Players);
                        ResultModule _ResultModule0 = new ResultModule();
                        _ResultModule0.Module(info);
                        break;
                    case CardGameType.FriendPK:
                        // FriendPK and AcceptBossChallenge use no result module: the result goes
                        // straight to listeners and the result canvas.
                        GameEvent.Trigger(GameEventType.TableResult, tableResult: info);
                        CanvasResultDataEvent.Trigger(CanvasResultDataEventType.TableResultSetData, info.Players);
                        break;
                    case CardGameType.AcceptBossChallenge:
                        GameEvent.Trigger(GameEventType.TableResult, tableResult: info);
                        CanvasResultDataEvent.Trigger(CanvasResultDataEventType.TableResultSetData, info.Players);
                        break;
                    case CardGameType.Pve:
                    case CardGameType.WeakenedPve:
                        ResultPveModule _ResultPveModule = new ResultPveModule();
                        _ResultPveModule.Module(info);
                        break;
                    default:
                        // Unknown match types only log; the result is still stored and the music
                        // still plays.
                        UnityEngine.Debug.LogWarning($"[TableResultComment] MatchType={info.MatchType} 無對應結算模組（僅播結算音樂）" +
                            $"，CardGameType={Singleton<CacheData>.Inst.GetCardGameType()}");
                        break;
                }

                // Music plays outside the tutorial, and inside it only when TutorialStep is
                // nonzero.
                if (!(Singleton<TutorialData>.Inst.IsTutorial))
                {
                    SoundEvent.Trigger(SoundEventType.Play, SceneType.Battle, SoundStateType.EN_CombatResult_Normal_S320);
                }
                else if (Singleton<TutorialData>.Inst.TutorialStep != 0)
                {
                    SoundEvent.Trigger(SoundEventType.Play, SceneType.Battle, SoundStateType.EN_CombatResult_Normal_S320);
                }
            }
            else
            {
                SettlementErrorBackToLobby("table|result", info.e, info.ErrString);
            }

            // Runs on both the success and the error path.
            Singleton<GameData>.Inst.TableInitInfo = null;
        }

        /// <summary>結算通知可能缺少勝利姿勢，從配對資料或開局資料補齊。</summary>
        static void BackfillVictoryPoseIDs(TableResult info)
        {
            if (info?.Players == null) return;
            foreach (Player player in info.Players)
            {
                // A positive VictoryPoseID from the packet is kept; only zero or negative values
                // are filled.
                if (player == null || player.VictoryPoseID > 0) continue;
                player.VictoryPoseID = FindMatchVictoryPoseID(player.Account);
                // Match data is tried first and table-init data second; if both give 0 the player
                // ends with 0.
                if (player.VictoryPoseID <= 0)
                    player.VictoryPoseID = FindTableInitVictoryPoseID(player.Account);
            }
        }

        static int FindMatchVictoryPoseID(string account)
        {
            // Returns the first entry with an equal Account, or 0 when there is no match data or
            // no entry matches.
            var players = Singleton<CacheData>.Inst.RoomNormalMatch?.Players;
            if (players == null) return 0;
            foreach (RoomNormalPlayerInfo entry in players)
            {
                if (entry != null && entry.Account == account)
                    return entry.VictoryPoseID;
            }
            return 0;
        }

        static int FindTableInitVictoryPoseID(string account)
        {
            var players = Singleton<GameData>.Inst.TableInitInfo?.Players;
            if (players == null) return 0;
            foreach (Player entry in players)
            {
                if (entry != null && entry.Account == account)
                    return entry.VictoryPoseID;
            }
            return 0;
        }

        /// <summary>結算封包 e!=0 或 ErrString 異常時返回大廳（教學、非戰鬥中等情況僅顯示提示）。</summary>
        public static void SettlementErrorBackToLobby(string packet, int e, string errString)
        {
            // The block overlay is hidden on every path, including during logout.
            BlockEvent.Trigger(BlockEventType.HideBlock);
            if (Singleton<CacheData>.Inst.IsLogOut)
                return;
            // In the tutorial, with TutorialPart2Status nonzero, when the position isn't Game, or
            // when GoLobby is set, only a fading tip is shown and the game is not quit.
            if (Singleton<TutorialData>.Inst.IsTutorial || Singleton<CacheData>.Inst.TutorialPart2Status != 0 || Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Game || Singleton<CacheData>.Inst.GoLobby)
            {
                TipEvent.Trigger(TipEventType.Fade, $"E:{e}||ErrString:{errString}");
                return;
            }
            // Full error exit: quit the game, clear EnterRecord, show the message box, then raise
            // QuitRoom.
            Singleton<GameData>.Inst.QuitGame();
            Singleton<CacheData>.Inst.EnterRecord = false;
            SettlementErrorMessage(e).Forget();
            GameEvent.Trigger(GameEventType.QuitRoom);
        }

        /// <summary>
        /// 結算後以自己的 AfterScore 回寫本地分數快取（好友對戰、教學、觀看紀錄時略過）。
        /// </summary>
        public static void SyncSelfScoreAfterSettlement(int matchType, List<Player> players)
        {
            // Friend PK, tutorial and record viewing leave the local scores untouched.
            if (players == null || Singleton<GameData>.Inst.IsFriendPK || Singleton<TutorialData>.Inst.IsTutorial || Singleton<CacheData>.Inst.EnterRecord)
                return;
            // The own entry is found by the logged-in account; if it is absent nothing is written.
            Player self = players.Find(p => p != null
                && p.Account == Singleton<GameData>.Inst.UserPlayerData.Account);
            if (self == null) return;

            // Only Normal and Rank are handled; other match types change nothing.
            switch (matchType)
            {
                case CardGameType.Normal:
                    // 一般對戰：回寫目前角色的分數
                    Singleton<CacheData>.Inst.NowCardGameScore = self.AfterScore;
                    var normalResultCharacter = Singleton<CacheData>.Inst.CharacterListInfo?.Characters
                        ?.Find(c => c.CharacterID == self.CharacterID);
                    if (normalResultCharacter != null)
                        normalResultCharacter.Score = self.AfterScore;
                    break;
                case CardGameType.Rank:
                    // 回寫對應模式的對戰積分
                    Singleton<CacheData>.Inst.NowCardGameScore = self.AfterScore;
                    // Rank updates the card-game list entry whose MatchType equals the given type.
                    var card = Singleton<CacheData>.Inst.CardGameListInfo?.List?.Find(x => x.MatchType == matchType);
                    if (card != null) card.GameScore = self.AfterScore;
                    break;
            }
        }

        static async UniTaskVoid SettlementErrorMessage(int e)
        {
            string msg = FallbackText.Get("", "結算資料異常，即將返回大廳。", "结算资料异常，即将返回大厅。", "Battle result error. Returning to the lobby.");
            // Waiting UI is ended before the message box appears.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowOKWindowResult("", $"{msg}\n(E:{e})", false);
        }

        async UniTaskVoid SendWeekBossUserNextAsync(TableResult info)
        {
            var token = BattleScope.Token;
            // SuppressCancellationThrow yields true when BattleScope's token is cancelled during
            // the 3000 ms wait, so a battle that ends first sends nothing.
            if (await UniTask.Delay(WeekBossUserNextDelayMs, cancellationToken: token).SuppressCancellationThrow()) return;
            // Checked after the delay, so entering record viewing during the wait also stops the
            // request.
            if (Singleton<CacheData>.Inst.EnterRecord) return;
            Singleton<ClientSend>.Inst.UserNext();
        }
    }

    [Serializable]
    public class TableResult
    {
        public int e;
        public string ErrString = "";
        public int MatchType;
        public int ResultMode;
        /// <summary>
        /// With MaxRoundCount, decides whether a week boss result asks for the next round.
        /// </summary>
        public int CurRoundCount;
        public int MaxRoundCount;
        public List<Player> Players = new List<Player>();
    }
}
