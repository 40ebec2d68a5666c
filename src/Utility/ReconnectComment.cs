/*
 * Handles the server's reconnect packet. It parses the packet into ReconnectInfo, caches it in
 * CacheData and reports it to analytics. If the server accepts the reconnect, it first creates
 * three canvases through nested BaseCreate callbacks and then acts on each listed game. If the
 * server refuses, it returns the player toward the lobby according to the current position and
 * whether the game is a trial. Error code 309 is handled separately as a tutorial reconnect.
 * Otherwise it ends the block/waiting UI and raises RoomReconnect. The static helpers read the
 * same CacheData, GameData and TutorialData flags, and most of them end by triggering QuitRoom.
 */
using System;
using System.Collections.Generic;
using BaseService;
using Cysharp.Threading.Tasks;
using Lobby;
using Login;
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class ReconnectComment : IPacketHandler
    {
        /// <summary>
        /// GameID values checked in HandleActiveReconnect. Only GameIdBattle leads to any action.
        /// </summary>
        private const int GameIdBattle = 400;
        private const int GameIdGacha = 410;
        private const int GameIdStore = 412;
        /// <summary>
        /// Compared with ReconnectInfo.e after the accept/refuse branch, whichever branch was
        /// taken.
        /// </summary>
        private const int ErrorCodeTutorialReconnect = 309;
        private const string LocKeyReconnectFail = "826";

        /// <summary>
        /// These are properties, so the text is looked up again on each use and follows the current
        /// localization.
        /// </summary>
        private static string MsgTrialDisconnect => LocalizationMGR.Inst.GetLocalizedString("7050");
        /// <summary>
        /// Takes a localization key plus fallback texts, one per supported language variant.
        /// </summary>
        private static string MsgBattleEnded => FallbackText.Get("7240", "上一場戰鬥已結束，即將返回大廳。", "上一场战斗已结束，即将返回大厅。", "The previous battle has ended. Returning to the lobby.");

        public void Process(JObject data)
        {
            string dataStr = data.ToString();
            ReconnectInfo info = JsonUtility.FromJson<ReconnectInfo>(dataStr);

            Singleton<CacheData>.Inst.ReconnectInfo = info;

            AnalyticsBattleTracker.OnRoomReconnect(info);

            // HandleActiveReconnect runs only when the innermost clone callback fires. That need
            // not happen before the rest of Process has run.
            if (info.Reconnect)
            {
                Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter(() =>
                {
                    Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
                    {
                        Singleton<BaseCreate>.Inst.CloneFightLoading(() =>
                        {
                            HandleActiveReconnect(info);
                        });
                    });
                });
            }
            else
            {
                HandleReconnectFailed(info);
            }

            // With e == 309, Process stops here. It skips the common cleanup below and does not
            // raise RoomReconnect; HandleTutorialReconnect decides what to clean up instead.
            if (info.e == ErrorCodeTutorialReconnect)
            {
                HandleTutorialReconnect();
                return;
            }

            BlockEvent.Trigger(BlockEventType.HideBlock);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            Singleton<CharacterRemarkTool>.Inst.ClearPendingSets();
            BaseServiceEvent.Trigger(BaseServiceEventType.RoomReconnect);
        }

        /// <summary>
        /// 戰鬥結束後踢回大廳
        /// </summary>
        public static void BattleEndedBackToLobby(bool sendUserQuit = false)
        {
            // 玩家已自行登出就不該再被拉去大廳
            if (Singleton<CacheData>.Inst.IsLogOut) return;

            // 防護：只在 Game 場景執行，避免在其他場景觸發
            if (Singleton<CacheData>.Inst.GetNowPosition() != NowPosition.Game) return;
            // 防護：GoLobby flag 已在大廳流程中設置，表示大廳流程已在處理，不需要再次觸發
            if (Singleton<CacheData>.Inst.GoLobby) return;
            // 防護：教學場景不執行
            if (Singleton<TutorialData>.Inst.IsTutorial || Singleton<CacheData>.Inst.TutorialPart2Status != TutorialPart2Status.Off) return;

            // 玩家已看過結果（TableResultInfo 存在且 TableInitInfo == null）時不再提示
            bool isPureRead = Singleton<GameData>.Inst.TableResultInfo != null
                              && Singleton<GameData>.Inst.TableInitInfo == null;

            // The quit is sent only when the caller asks for it, and before the message box and
            // QuitRoom.
            if (sendUserQuit) Singleton<ClientSend>.Inst.UserQuit("");

            // Example: TableResultInfo set and TableInitInfo null gives isPureRead true, so no box
            // is shown, but QuitRoom below still fires.
            if (!isPureRead) KickMessage(MsgBattleEnded, false).Forget();

            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        /// <summary>
        /// 回合之間結算期間（MatchFight/MatchLoading 殘留 + 戰局已開始）
        /// </summary>
        public static bool IsBetweenRounds()
        {
            // Returns true only if every check passes: position is MatchFight or MatchLoading,
            // state is GameNormal, and the game type is Normal or Ranking. For those types, it
            // also requires that the player is not viewing a record, not going to the lobby, not
            // logged out, not in either tutorial, and that no TableFinishInfo has arrived.
            NowPosition position = Singleton<CacheData>.Inst.GetNowPosition();
            if (position != NowPosition.MatchFight && position != NowPosition.MatchLoading) return false;
            if (Singleton<CacheData>.Inst.NowState != BaseServiceState.GameNormal) return false;

            switch (Singleton<CacheData>.Inst.GetCardGameType())
            {
                case CardGameType.Normal:
                case CardGameType.Ranking:
                    if (Singleton<CacheData>.Inst.EnterRecord) return false;
                    if (Singleton<CacheData>.Inst.GoLobby || Singleton<CacheData>.Inst.IsLogOut) return false;
                    if (Singleton<TutorialData>.Inst.IsTutorial || Singleton<CacheData>.Inst.TutorialPart2Status != TutorialPart2Status.Off) return false;
                    return Singleton<GameData>.Inst.TableFinishInfo == null;
            }
            // Any other card game type, such as Trial, never counts as between rounds.
            return false;
        }

        /// <summary>
        /// 回合間提前 kick 回大廳
        /// </summary>
        public static void BetweenRoundsEndedBackToLobby(bool sendUserQuit = false)
        {
            if (!IsBetweenRounds()) return;

            // LoadingFail is raised before the quit and the message, so the match-character UI is
            // told to drop its loading state first.
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.LoadingFail);

            if (sendUserQuit) Singleton<ClientSend>.Inst.UserQuit("");

            // isBack is false, so confirming this box does not raise a second QuitRoom. The
            // QuitRoom below fires at once, without waiting for the player.
            KickMessage(MsgBattleEnded, false).Forget();

            GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
        }

        /// <summary>
        /// 離線期間 Breakpoint 有資料在等玩家 → 恢復戰鬥
        /// </summary>
        public static void ResumeBattleOnFlagExist()
        {
            // Ends the waiting UI. It leaves the room only when the state is GameNormal, then asks
            // the lobby state to resume the battle.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            if (Singleton<CacheData>.Inst.NowState == BaseServiceState.GameNormal)
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            BaseService.LobbyState.ResumeBattle();
        }

        /// <summary>
        /// 處理主動重連（reconnect = true）
        /// </summary>
        private void HandleActiveReconnect(ReconnectInfo info)
        {
            // With no list, an accepted reconnect does nothing past creating the canvases.
            if (info.List == null) return;

            foreach (GameList gameInfo in info.List)
            {
                // Each non-null entry is handled on its own, so two entries with GameID 400 repeat
                // the battle handling.
                if (gameInfo == null) continue;

                switch (gameInfo.GameID)
                {
                    case GameIdBattle:
                        NowPosition position = Singleton<CacheData>.Inst.GetNowPosition();
                        switch (position)
                        {
                            // Already in the game scene: no extra step is taken.
                            case NowPosition.Game:
                                break;

                            case NowPosition.MatchFight:
                            case NowPosition.MatchLoading:
                                // If a match screen is still open but the player is not between
                                // rounds, the server is told to quit and the match is cancelled
                                // back to the lobby.
                                if (!IsBetweenRounds()) QuitBreakpointToLobby();
                                break;

                            default:
                                // From any other position, the battle resumes only when the state
                                // is Lobby.
                                if (Singleton<CacheData>.Inst.NowState == BaseServiceState.Lobby) BaseService.LobbyState.ResumeBattle();
                                break;
                        }
                        break;

                    // Gacha and store entries are accepted but need no action; any other GameID is
                    // ignored as well.
                    case GameIdGacha:
                    case GameIdStore:
                        break;
                }
            }
        }

        /// <summary>
        /// 處理重連失敗（reconnect = false）
        /// </summary>
        private void HandleReconnectFailed(ReconnectInfo info)
        {
            // 試玩（Trial）單獨提示拒絕連線
            bool isTrial = Singleton<CacheData>.Inst.GetCardGameType() == CardGameType.Trial;
            // A trial shows its own message, with isBack true, before the position checks below.
            if (isTrial)
            {
                KickMessage(MsgTrialDisconnect).Forget();
            }

            switch (Singleton<CacheData>.Inst.GetNowPosition())
            {
                case NowPosition.MatchFight:
                case NowPosition.MatchLoading:
                    // Between rounds, a trial relies on the trial message alone. When not between
                    // rounds, CancelMatchToLobby runs even for a trial and shows its own box.
                    if (IsBetweenRounds())
                    {
                        // 試玩由 KickMessage(MsgTrialDisconnect) 統一處理回大廳，避免訊息被覆蓋
                        if (!isTrial) BetweenRoundsEndedBackToLobby();
                    }
                    else
                    {
                        CancelMatchToLobby();
                    }
                    break;

                // Positions other than the match screens and Game get no step here beyond the
                // trial message.
                case NowPosition.Game:
                    // 試玩重連不需要走回大廳的清理流程
                    if (!isTrial) BattleEndedBackToLobby();
                    break;
            }
        }

        /// <summary>
        /// Breakpoint 有資料但無法重連時退出
        /// </summary>
        private void QuitBreakpointToLobby()
        {
            // Tells the server the player is quitting before running the shared cancel flow.
            Singleton<ClientSend>.Inst.UserQuit("");
            CancelMatchToLobby();
        }

        /// <summary>
        /// 取消配對回大廳的共用流程
        /// </summary>
        private void CancelMatchToLobby()
        {
            // Cleared first, so the reconnect no longer counts as heading into a normal game.
            Singleton<CacheData>.Inst.GoGameNormal = false;

            // Uses the default isBack true, so confirming the box also raises QuitRoom.
            KickMessage(LocalizationMGR.Inst.GetLocalizedString(LocKeyReconnectFail)).Forget();
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.LoadingFail);
            NormalMatchEvent.Trigger(NormalMatchEventType.OnMatchCancel);

            // The BGM follows the current state. Only the Lobby state also navigates to the lobby
            // and records the Lobby position. In any other state, neither step happens.
            if (Singleton<CacheData>.Inst.NowState == BaseServiceState.GameNormal)
                SoundEvent.Trigger(SoundEventType.ChangeBGM, SceneType.GameNormal);
            if (Singleton<CacheData>.Inst.NowState == BaseServiceState.Lobby)
            {
                SoundEvent.Trigger(SoundEventType.ChangeBGM, SceneType.Lobby);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            }
        }

        /// <summary>
        /// 處理教學重新連線
        /// </summary>
        private void HandleTutorialReconnect()
        {
            // Uses the same tutorial test as the guards in BattleEndedBackToLobby and
            // IsBetweenRounds.
            if (Singleton<TutorialData>.Inst.IsTutorial || Singleton<CacheData>.Inst.TutorialPart2Status != TutorialPart2Status.Off)
            {
                // 教學進行中重連 → 隱藏遮罩 + 結束等待，繼續教學流程
                BlockEvent.Trigger(BlockEventType.HideBlock);
                // Repeats the cleanup at the end of Process but does not raise RoomReconnect.
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                Singleton<CharacterRemarkTool>.Inst.ClearPendingSets();
            }
            else
            {
                // 教學已結束 → 踢回大廳
                BattleEndedBackToLobby();
                // Triggered here even when BattleEndedBackToLobby returned early at one of its
                // guards.
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }
        }

        /// <summary>
        /// 顯示訊息視窗，isBack 為 true 時確認後回大廳
        /// </summary>
        private static async UniTaskVoid KickMessage(string msg, bool isBack = true)
        {
            // Waiting is ended before the box opens, so the box is not hidden behind the waiting
            // overlay.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            // The non-short-circuit & still awaits the box in every case. QuitRoom fires only when
            // the result is Confirm and isBack is true.
            if (await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", msg) == MessageBox.BoxResult.Confirm & isBack)
            {
                GameEvent.Trigger(GameEventType.QuitRoom, QuitRoomType.Null);
            }
        }
    }

    /// <summary>
    /// JsonUtility fills public fields by matching names. A field missing from the packet keeps its
    /// default, such as 0, false or null.
    /// </summary>
    [Serializable]
    public class ReconnectInfo
    {
        /// <summary>
        /// Error code from the server; 309 selects the tutorial path in Process.
        /// </summary>
        public int e;
        public string ErrString = "";
        public bool Reconnect;
        public int GameID;
        public List<GameList> List;
        public LoginDataInfo LoginData;
    }

    [Serializable]
    public class LoginDataInfo
    {
        public string Account;
        public string AvatarUrl;
        public string EmailAccount;
        public string IP;
        public string Nickname;
        public string Password;
        public string QuicklyToken;
    }

    /// <summary>
    /// One game the server still holds for the player. Only GameID is read by the handler.
    /// </summary>
    [Serializable]
    public class GameList
    {
        public int GameID;
        public int RoomID;
        public int TableID;
    }
}
