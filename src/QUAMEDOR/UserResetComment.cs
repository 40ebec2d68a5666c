/*
 * Processes the reconnect reset reply and chooses, from TableState and MatchType, whether to wait
 * for the next round, return to the lobby, or rebuild the table. Rebuilding caches room,
 * animation, overtime and table-init data, reapplies bot names and sets the card game type. It
 * then calls GameData.SetTableInfo with a callback that raises UserReset and, when present,
 * TableBoardstate events, and also hands it ResetCharacterStatus. Waiting runs WaitNextRoundAsync,
 * which polls until a new round packet arrives or 15 seconds of connected time pass. A static
 * sequence number lets a later reset end an earlier wait.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Utility;
using Utility.Event;
using Utility.Singleton;
using GameCharacter;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

namespace QUAMEDOR
{
    /// <summary>
    /// 斷線重連會回應的協議
    /// </summary>
    public class UserResetComment : IPacketHandler
    {
        /// <summary>
        /// Polling every 0.5 s against a 15 s limit means 30 connected checks before giving up.
        /// Time spent disconnected does not count toward the limit.
        /// </summary>
        private const float RoundEndWaitLimitSec = 15f;
        private const float RoundEndWaitStepSec = 0.5f;

        /// <summary>
        /// Incremented on every reset reply, whether it succeeds or fails. Each wait captures the
        /// value it started with and stops once the two no longer match.
        /// </summary>
        private static int _roundEndWaitSeq;

        public void Process(JObject data)
        {
            var info = data.ToObject<UserResetInfo>();
            _roundEndWaitSeq++; // 作廢任何前一次未完成的等待

            if (info.e == 0 && info.ErrString == "")
            {
                AnalyticsBattleTracker.OnUserReset(info.TableState);

                bool resetBetweenRounds = ReconnectComment.IsBetweenRounds();
                // First branch: the client was already between rounds and the server reports a
                // between-rounds state. Nothing is rebuilt and the client only waits.
                if (resetBetweenRounds && IsBetweenRoundsTableState(info.TableState))
                {
                    BotNickNameTool.RestoreMatch();
                    WaitNextRoundAsync(_roundEndWaitSeq).Forget();
                }
                else if (info.TableState == "TableRoundEnd" && ShouldWaitNextRound(info.MatchType))
                {
                    // 回合間等待下一回合
                    BotNickNameTool.RestoreMatch();
                    WaitNextRoundAsync(_roundEndWaitSeq).Forget();
                }
                else if (info.TableState == "TableRoundEnd")
                {
                    // The round has ended, but this match type or client state does not allow
                    // waiting. The client returns to the lobby, sends UserQuit only when GoLobby
                    // is not already set, and then leaves the room.
                    ReconnectComment.BattleEndedBackToLobby(true);
                    if (!CacheData.Inst.GoLobby)
                        ClientSend.Inst.UserQuit();
                    GameEvent.Trigger(GameEventType.QuitRoom);
                }
                else
                {
                    // Only match type 4 at TableRoundInit reopens the start-fight canvas.
                    if (info.TableState == "TableRoundInit" && info.MatchType == 4)
                    {
                        CanvasStartFightEvent.Trigger(CanvasStartFightEventType.ShowCanvas);
                    }


                    // Match type 8 prefers RoomCRG. When RoomCRG is null, or for any other type,
                    // RoomGroupMatch is used. The chosen value can still be null, which is why
                    // ApplyBotNames is called with ?. below.
                    var roomGroupMatch = info.MatchType == 8 && info.RoomCRG != null ? info.RoomCRG : info.RoomGroupMatch;
                    CacheData.Inst.RoomGroupMatch     = roomGroupMatch;
                    CacheData.Inst.TableAnimation     = info.TableAnimation;
                    // This path reads info.TableFight.OverTimeArgs directly, so it needs
                    // TableFight present in the reply.
                    GameData.Inst.OverTimeArgs        = info.TableFight.OverTimeArgs;

                    // Apply bot display names for this round.
                    BotNickNameTool.RestoreMatch();
                    // Bot names are restored first and then applied for this round. A missing
                    // TableInit passes round 0 and null players.
                    BotNickNameTool.ApplyTableInit(info.TableInit?.RoundID ?? 0, info.TableInit?.Players, info.MatchType);
                    roomGroupMatch?.ApplyBotNames();

                    //  重置牌桌
                    GameData.Inst.TableInitInfo = info.TableInit;

                    if (info.MatchType == 8)
                        CacheData.Inst.ClubRaceGroupBattleStarted = true;

                    // Only the empty string counts as no inviter. Any other value, including null,
                    // sets IsFriendPK when TableInit exists.
                    if (info.TableInit != null && info.TableInit.FriendInviterAccount != "")
                    {
                        GameData.Inst.IsFriendPK = true;
                    }
                    else
                    {
                        GameData.Inst.IsFriendPK = false;
                    }

                    // A non-empty ChapterMainKey sets type 4. Otherwise a non-empty
                    // ChapterCharacterKey sets 41. Otherwise MatchType is used, so MatchType 5
                    // with both keys empty sets 5.
                    if (info.TableInit != null && info.TableInit.ChapterMainKey != "") CacheData.Inst.SetCardGameType(4);         //戰役
                    else if (info.TableInit != null && info.TableInit.ChapterCharacterKey != "") CacheData.Inst.SetCardGameType(41);    //戰役角色  

                    else CacheData.Inst.SetCardGameType(info.MatchType);


                    GameData.Inst.SceneID = info.SceneID;
                    GameData.Inst.ClubDayBossID = info.ClubDayBossID;
                    GameData.Inst.ClubWeekBossID = info.ClubWeekBossID;

                    // A client resuming from between rounds closes the match screen if it is open
                    // and moves to the Game position, after the cached state above is updated.
                    if (resetBetweenRounds)
                    {
                        ResumeRoundFromBetweenRounds();
                    }

                    // The rebuild runs only when GameCreate reports creation finished and
                    // TableInit is present. Otherwise the data above is cached but no events fire.
                    if (GameCreate.Inst.IsCreateFinish && info.TableInit != null)
                    {
                        GameData.Inst.SetTableInfo(info.TableInit, () =>
                        {
                            // info reaches the userResetInfo parameter purely by position, so the
                            // number of nulls must match GameEvent.Trigger's parameter order.
                            GameEvent.Trigger(GameEventType.UserReset, QuitRoomType.Null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, info);
                            GameBackgroundEvent.Trigger(GameBackgroundEventType.LoadBG, GameData.Inst.SceneID);

                            //  重置牌桌狀態
                            if (info.TableBoardstate != null)
                            {
                                GameEvent.Trigger(GameEventType.TableBoardstate, QuitRoomType.Null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, info.TableBoardstate);
                            }
                        }, ResetCharacterStatus);
                    }
                }
            }
            else
            {
                HandleResetFailed(info);
            }


        }

        /// <summary>
        /// Clears both keep-buff maps, the layer stacks and the deafen state. It then resets stun
        /// and sleep on both sides, re-initializes both status objects and clears buff effects and
        /// anomaly timers.
        /// </summary>
        static void ResetCharacterStatus()
        {
            GameData.Inst.UserKeepBuffReleaseID = new Dictionary<int, BuffClass>();
            GameData.Inst.PlayerKeepBuffReleaseID = new Dictionary<int, BuffClass>();
            CharacterFormSkin.ClearLayerStacks();
            DeafenController.Reset();

            // 取消異常顯示
            foreach (var side in new string[] { "1p", "2p" })
            {
                GameCharacterEvent.Trigger(GameCharacterEventType.ResetStun, false, EnergyBarPowerType.Basic, null, false, false, side);
                GameCharacterEvent.Trigger(GameCharacterEventType.ResetSleep, false, EnergyBarPowerType.Basic, null, false, false, side);
            }

            // Stun and sleep are read before Initialize, so a side that was stunned or asleep
            // still gets an Idle skill event afterwards. Reading them after Initialize would lose
            // that information.
            var user_is_stun_or_sleep = CharacterUserStatus.Inst.IsStun() || CharacterUserStatus.Inst.IsSleep();
            var enemy_is_stun_or_sleep = CharacterEnemyStatus.Inst.IsStun() || CharacterEnemyStatus.Inst.IsSleep();

            CharacterUserStatus.Inst.Initialize();
            CharacterEnemyStatus.Inst.Initialize();

            if (user_is_stun_or_sleep) CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, 0, 0, 0, 0, true, "1p");
            if (enemy_is_stun_or_sleep) CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, 0, 0, 0, 0, true, "2p");

            CharacterSkillEvent.Trigger(CharacterSkillEventType.ClearBuffEffect);

            // 清除記錄異常timer
            GameData.Inst.AnomalyTimer = new Dictionary<int, AnomalyStateTimeInfo>();

        }

        // 重連失敗：關閉 loading，遺棄戰場回大廳
        static void HandleResetFailed(UserResetInfo info)
        {
            BlockEvent.Trigger(BlockEventType.HideBlock);
            FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.HideLoading);
            AuthLoadingEvent.Trigger(AuthLoadingEventType.HideCanvas);
            // Both lobby-return calls run with false, covering both the between-rounds case and
            // the in-battle case, before QuitRoom.
            ReconnectComment.BetweenRoundsEndedBackToLobby(false);
            ReconnectComment.BattleEndedBackToLobby(false);
            GameEvent.Trigger(GameEventType.QuitRoom);
        }

        /// <summary>
        /// Only match types 5 and 8 may wait. They also require the client not to be logged out, in
        /// either tutorial stage or heading to the lobby, and to be at the Game position.
        /// </summary>
        static bool ShouldWaitNextRound(int matchType)
        {
            switch (matchType)
            {
                case 5:
                case 8:
                    if (CacheData.Inst.IsLogOut) return false;
                    if (TutorialData.Inst.IsTutorial || CacheData.Inst.TutorialPart2Status != 0) return false;
                    if (CacheData.Inst.GoLobby) return false;
                    // 對局階段中才等
                    return CacheData.Inst.GetNowPosition() == NowPosition.Game;

                default:
                    return false;
            }
        }

        // 等待下一回合封包；連線中逾時則遺棄戰場回大廳。
        static async UniTaskVoid WaitNextRoundAsync(int seq)
        {
            // Snapshots of the room and round packets. When any of these references changes, a new
            // packet has arrived and the wait ends quietly.
            var match = CacheData.Inst.RoomNormalMatch;
            var init = GameData.Inst.TableInitInfo;
            var finish = GameData.Inst.TableFinishInfo;
            float onlineElapsed = 0f;

            while (true)
            {
                // The true argument makes UniTask.Delay ignore Unity's time scale.
                await UniTask.Delay(TimeSpan.FromSeconds(RoundEndWaitStepSec), true);
                if (seq != _roundEndWaitSeq)
                    return; // 被後續 reset 取代

                if (CacheData.Inst.IsLogOut)
                    return;
                if (match != CacheData.Inst.RoomNormalMatch
                    || init != GameData.Inst.TableInitInfo
                    || finish != GameData.Inst.TableFinishInfo)
                    return; // 收到新的回合封包

                // While the socket is down, the connected timer restarts from zero. For example,
                // 10 s online followed by a drop still requires 15 more connected seconds.
                if (!MonoSingleton<WebSocketService>.Inst.IsConnectWs
                    || !MonoSingleton<WebSocketService>.Inst.IsOpen)
                {
                    onlineElapsed = 0f;
                    continue;
                }

                onlineElapsed += RoundEndWaitStepSec;
                if (onlineElapsed >= RoundEndWaitLimitSec)
                    break;
            }

            // On timeout, the client takes whichever lobby return matches whether it is between
            // rounds.
            if (ReconnectComment.IsBetweenRounds())
                ReconnectComment.BetweenRoundsEndedBackToLobby(true);
            else
                ReconnectComment.BattleEndedBackToLobby(true);
        }

        /// <summary>
        /// States treated as between rounds. Any other string, including null, returns false.
        /// </summary>
        static bool IsBetweenRoundsTableState(string tableState)
        {
            return tableState == "TableRoundEnd"
                || tableState == "TableWaittingSingle"
                || tableState == "TableWaittingGroup"
                || tableState == "TableWaittingCRG"
                || tableState == "TableAnimationGroup";
        }

        static void ResumeRoundFromBetweenRounds()
        {
            // The match-character screen is closed only if the client is still at the MatchFight
            // position.
            if (CacheData.Inst.GetNowPosition() == NowPosition.MatchFight)
            {
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.CloseFightMatchCharacter);
            }
            CacheData.Inst.SetNowPosition(NowPosition.Game);
        }
    }

    /// <summary>
    /// 斷線重連
    /// </summary>
    [Serializable]
    public class UserResetInfo
    {
        public int e = 0;
        /// <summary>
        /// Process compares this against 4, 5 and 8.
        /// </summary>
        public int MatchType = 0;
        public TableInit TableInit;
        public TableBuff TableBuff;
        public TableBoardstateInfo TableBoardstate;
        public TableFight TableFight;
        public TableOverTimeInfo TableOverTime;
        public TableCardInfoPause TableCardInfoPause;
        public RoomNormalMatch RoomNormalMatch;
        public RoomGroupMatch RoomGroupMatch;
        public RoomGroupMatch RoomCRG;
        public TableAnimation TableAnimation;
        public long Now;
        /// <summary>
        /// Drives Process's branching and is compared as exact strings.
        /// </summary>
        public string TableState;
        public string SeatState;
        public bool Fake = false;
        public long FakeNow = 0;
        public long FakeEndTime = 0;
        public int FakePacketIndex = 0;
        public string FakeTimer;
        public string FakeTM;
        public string s = "";
        public string ErrString = "";
        /// <summary>
        /// 當前在進行的場景ID
        /// </summary>
        public int SceneID = 0;
        public bool AutoFight = false;
        public long AutoFightID = 0;
        public long ClubDayBossID = 0;
        public long ClubWeekBossID = 0;

    }

    /// <summary>
    /// 選牌
    /// </summary>
    public class UserSelectCardComment : IPacketHandler
    {
        
        /// <summary>
        /// Success forwards the payload as the fourth Trigger argument, userSelectCard. Any failure
        /// raises UserSelectCardError with no payload.
        /// </summary>
        public void Process(JObject data)
        {
            var info = data.ToObject<UserSelectCard>();
            if (info.e == 0 && info.ErrString == "")
            {
                GameEvent.Trigger(GameEventType.UserSelectCard, QuitRoomType.Null, null, info);
            }
            else
            {
                GameEvent.Trigger(GameEventType.UserSelectCardError);
            }
        }

      

    }

    /// <summary>
    /// 選牌
    /// </summary>
    [Serializable]
    public class UserSelectCard
    {
        public int e = 0;
        public bool IsOK = false;
        public string s = "";
        public string ErrString = "";
        /// <summary>
        /// Starts as an empty list, so a reply without PosIDs still yields a non-null list.
        /// </summary>
        public List<int> PosIDs = new List<int>();
    }

    /// <summary>
    /// 消牌
    /// </summary>
    public class UserUnselectCardComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<UserUnselectCard>();
            if (info.e == 0 && info.ErrString == "")
            {
                GameEvent.Trigger(GameEventType.UserUnselectCard, QuitRoomType.Null, null, null, info);
            }
            else if( info.e != 400220  )      //已無卡可放
            {
                // Error 400220 is skipped without a tip. Every other error shows as a fading tip.
                string content = $"E:{info.e}||ErrString:{info.ErrString}";
                TipEvent.Trigger(TipEventType.Fade, content);
            }
        }

    }

    /// <summary>
    /// 消牌
    /// </summary>
    [Serializable]
    public class UserUnselectCard
    {
        public int e = 0;
        public string s = "";
        public bool IsOK = false;
        public string ErrString = "";
        public List<int> PosIDs = new List<int>();
    }
}
