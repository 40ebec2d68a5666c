/*
 * Tracks the battle flow as analytics events in static state. It follows one matchmaking attempt
 * at a time, from start to found, error, cancel or a 180-second timeout. It also follows one
 * battle at a time, from table init to a result, leaving or a disconnect. Matchmaking results go
 * through FinishMatchmaking. Battle ends go through FinishBattle or ClearBattle, which also remove
 * the crash-recovery copy of battle_end that is stored in AnalyticsPendingEventStore when the
 * battle starts. A lost connection sets an offline timestamp, and later reconnect or reset
 * messages decide between a reconnect success and a failed reconnect that ends the battle.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 對戰整條線的事件：配對、對局結果、斷線重連。
    /// 規則教學局與回放不算進來。
    /// </summary>
    public static class AnalyticsBattleTracker
    {
        /// <summary>配對逾時的毫秒數；逾時也是一個結果。</summary>
        public const int MatchmakingTimeoutMs = 180_000;

        /// <summary>
        /// These codes are compared with the player's ResultType and the table's ResultMode in
        /// ResolveResult, which maps them to the win, draw, lose and surrender strings.
        /// </summary>
        const int ResultTypeLose = 0;
        const int ResultTypeWin = 1;
        const int ResultTypeTie = 2;
        const int ResultModeSurrender = 2;
        const string TableStateRoundEnd = "TableRoundEnd";
        const int GameIdBattle = 400;

        /// <summary>服務端認定對局結束的錯誤號碼。</summary>
        const int ErrorCodeTableFinished = 309;

        /// <summary>bot 帳號；對手是這裡的名字就記成 bot。</summary>
        static readonly string[] BotAccounts = { "Faker", "Monster" };

        // --- 配對：一次只追一場 ---
        static bool _matchPending;
        /// <summary>
        /// The mode, bot request and start time are captured when matchmaking starts and reused by
        /// FinishMatchmaking for the result event.
        /// </summary>
        static string _matchMode;
        static bool _matchRequestedBot;
        static long _matchStartMs;

        /// <summary>每次配對開始或結束加一；逾時等待用它分辨該不該結束。</summary>
        static int _matchGeneration;

        // --- 對局：從 TableInit 到 TableResult 或斷線 ---
        static bool _battleActive;
        /// <summary>
        /// The round id tells a resent TableInit for the same battle apart from a new battle.
        /// </summary>
        static long _battleRoundId;
        static string _battleMode;

        /// <summary>斷線開始的時間點；0 代表目前在線。</summary>
        static long _offlineSinceMs;

        /// <summary>開始尋找對手。requestedBot 為 true 代表要求對上 bot。</summary>
        public static void OnMatchmakingStart(string queueType, bool requestedBot)
        {
            try
            {
                if (ShouldSkip())
                {
                    return;
                }

                // FinishMatchmaking also increments the generation, so the old attempt's timeout
                // watcher cannot end this new attempt.
                if (_matchPending)
                {
                    // 上一場沒等到結果就又點了一次，先把舊的收掉，不能因此缺一筆配對事件。
                    FinishMatchmaking("timeout", null);
                }

                _matchPending = true;
                // The club_race queue overrides the mode; every other queue takes its mode from
                // the cached card game type through GetMode.
                _matchMode = queueType == "club_race"
                    ? "club_race"
                    : GetMode(CacheData.Inst.GetCardGameType());
                _matchRequestedBot = requestedBot;
                _matchStartMs = NowMs();
                // The pre-increment gives this attempt its own generation number, which the
                // timeout watcher compares after its delay.
                int generation = ++_matchGeneration;

                // queue_type gets a "_bot" suffix when a bot was requested, so club_race becomes
                // club_race_bot.
                Log("matchmaking_start",
                    ("mode", _matchMode),
                    ("queue_type", requestedBot ? queueType + "_bot" : queueType));

                // 沒等到對手就離開或斷線會收不到結果，這裡補一個逾時，讓「配對逾時」也是明確的一種 result。
                WatchMatchmakingTimeout(generation).Forget();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsBattleTracker] OnMatchmakingStart 失敗：{e.Message}");
            }
        }

        /// <summary>配對到對手；對手帳號是 bot 帳號時記成 bot。</summary>
        public static void OnMatchFound(List<RoomNormalPlayerInfo> players)
        {
            // Found messages with no pending attempt are ignored, so a second result is never sent
            // for one attempt.
            if (!_matchPending)
            {
                return;
            }

            bool opponentIsBot = false;
            if (players != null)
            {
                // Any non-null player whose account is a bot account other than self marks the
                // opponent as a bot; the loop checks every player without stopping early.
                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i] != null && IsOpponentBot(players[i].Account))
                    {
                        opponentIsBot = true;
                    }
                }
            }

            OnMatchFound(opponentIsBot);
        }

        /// <summary>俱樂部競賽的配對發現。</summary>
        public static void OnMatchFound(List<RoomGroupPlayerInfo> players)
        {
            // Works the same as the other overload, but for group room player info.
            if (!_matchPending)
            {
                return;
            }

            bool opponentIsBot = false;
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i] != null && IsOpponentBot(players[i].Account))
                    {
                        opponentIsBot = true;
                    }
                }
            }

            OnMatchFound(opponentIsBot);
        }

        /// <summary>配對過程失敗。</summary>
        public static void OnMatchError()
        {
            // Like the cancel handler, this does nothing when no attempt is pending.
            if (!_matchPending)
            {
                return;
            }

            FinishMatchmaking("error", null);
        }

        /// <summary>玩家在配對中取消。</summary>
        public static void OnMatchCancelled()
        {
            if (!_matchPending)
            {
                return;
            }

            FinishMatchmaking("cancel", null);
        }

        /// <summary>對局初始化，代表「進入對局」。同一 RoundID 重送時不重複開局。</summary>
        public static void OnTableInit(TableInit info)
        {
            try
            {
                // Because ShouldSkip is checked here, skipped sessions never set _battleActive, so
                // the result and leave handlers also ignore them.
                if (info == null || ShouldSkip())
                {
                    return;
                }

                if (_battleActive && _battleRoundId == info.RoundID)
                {
                    // 重連後會再送一次 TableInit，同一場對局不能記兩次 battle_start。
                    return;
                }

                if (_battleActive)
                {
                    // 上一場沒送到結果又開新局，把它記成放棄，不能就這樣丟掉。
                    FinishBattle("abandon");
                }

                _battleActive = true;
                _battleRoundId = info.RoundID;
                _battleMode = GetMode(CacheData.Inst.GetCardGameType());
                // A new battle starts online, so any leftover offline timestamp is reset.
                _offlineSinceMs = 0;

                // deck_size is sent as null when GetSelfDeckSize returns 0.
                int deckSize = GetSelfDeckSize(info.Players);
                Log("battle_start",
                    ("mode", _battleMode),
                    ("stage_id", info.SceneID),
                    ("deck_size", deckSize > 0 ? (object)deckSize : null));

                // 對局中途閃退會讓這一筆永遠送不出去，所以同時落一份暫存，下次啟動才有機會補上；送出後就把它收掉。
                AnalyticsPendingEventStore.Remove("battle_end");
                // The old copy is removed before saving, so only one stored battle_end exists. Its
                // result is abandon, and that is what gets resent on a later launch if neither
                // FinishBattle nor ClearBattle removes it first.
                AnalyticsPendingEventStore.Save("battle_end", new Dictionary<string, object>
                {
                    { "mode", _battleMode },
                    { "stage_id", info.SceneID },
                    { "result", "abandon" },
                });
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsBattleTracker] OnTableInit 失敗：{e.Message}");
            }
        }

        /// <summary>對局結束結算。把 TableResult 記成 battle_end。</summary>
        public static void OnTableResult(TableResult info)
        {
            try
            {
                // Results that arrive with no active battle, such as skipped sessions or battles
                // that already ended, are dropped.
                if (info == null || !_battleActive || ShouldSkip())
                {
                    return;
                }

                // ResolveResult returns null when self is not in the player list or the result
                // type is not 0, 1 or 2.
                string result = ResolveResult(info);
                if (result == null)
                {
                    // 讀不到自己的結果就不送，避免記成不存在的勝負。
                    UnityEngine.Debug.LogWarning($"[AnalyticsBattleTracker] table|result 判不出自己的勝負（MatchType={info.MatchType} ResultMode={info.ResultMode}），不送 battle_end");
                    // ClearBattle also removes the stored abandon copy, so an unresolved result
                    // sends nothing now or on the next launch.
                    ClearBattle();
                    return;
                }

                FinishBattle(result);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsBattleTracker] OnTableResult 失敗：{e.Message}");
            }
        }

        /// <summary>玩家離開對局場景（投降、回大廳）。在線時記成 abandon 的 battle_end。</summary>
        public static void OnLeaveBattle()
        {
            try
            {
                if (!_battleActive || _offlineSinceMs > 0)
                {
                    // 斷線中離場時保下暫存，下次啟動才有機會把這一筆補出去。
                    return;
                }

                // Leaving while online ends the battle as abandon, and ClearBattle removes the
                // stored copy.
                FinishBattle("abandon");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsBattleTracker] OnLeaveBattle 失敗：{e.Message}");
            }
        }

        /// <summary>連線中斷。對局中的斷線先進入待觀察，等接著送來的訊息才知道有沒有接回來。</summary>
        public static void OnConnectionLost()
        {
            try
            {
                // A lost connection ends any pending matchmaking attempt with the result error.
                if (_matchPending)
                {
                    FinishMatchmaking("error", null);
                }

                // Only the first loss sets the timestamp, so offline_ms measures from the first
                // drop, and repeated loss messages do not restart it.
                if (_battleActive && _offlineSinceMs == 0)
                {
                    _offlineSinceMs = NowMs();
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsBattleTracker] OnConnectionLost 失敗：{e.Message}");
            }
        }

        /// <summary>重連訊息。斷線中收到且不能重入對局時，記成重連失敗。</summary>
        public static void OnRoomReconnect(ReconnectInfo info)
        {
            try
            {
                // Reconnect info only matters during an active battle that is marked offline.
                if (info == null || !_battleActive || _offlineSinceMs == 0)
                {
                    return;
                }

                // All three conditions must hold to keep waiting: the code is not the
                // table-finished code, Reconnect is set, and the breakpoint list holds a battle
                // entry. Otherwise the reconnect is logged as failed and the battle ends as
                // disconnect.
                if (info.e != ErrorCodeTableFinished && info.Reconnect && HasBattleBreakpoint(info))
                {
                    // 成功重入且斷點裡有對局，等後續訊息決定結果。
                    return;
                }

                FailReconnect();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsBattleTracker] OnRoomReconnect 失敗：{e.Message}");
            }
        }

        /// <summary>對局場景重設，tableState 是服務端送來的對局狀態。</summary>
        public static void OnUserReset(string tableState)
        {
            try
            {
                // A reset only settles a reconnect while the battle is marked offline; at other
                // times it is ignored.
                if (!_battleActive || _offlineSinceMs == 0 || ShouldSkip())
                {
                    return;
                }

                // 伺服器決定不讓這個用戶接回去了
                if (tableState == TableStateRoundEnd)
                {
                    FailReconnect();
                    return;
                }

                // 其他的重設代表已經接回對局。
                LogReconnect(true);
                // Clearing the offline mark lets a later loss start a new offline period and lets
                // OnLeaveBattle end the battle as abandon again.
                _offlineSinceMs = 0;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsBattleTracker] OnUserReset 失敗：{e.Message}");
            }
        }

        /// <summary>對局類型 --> 分析用的 mode 字串。</summary>
        public static string GetMode(int cardGameType)
        {
            // The case order does not matter; any value not listed, including negatives, returns
            // "other".
            switch (cardGameType)
            {
                case 0: return "points";
                case 1: return "rank_1v1";
                case 2: return "trial";
                case 3: return "beginner";
                case 4: return "story";
                case 5: return "rank";
                case 41: return "character_story";
                case 6: return "club_boss";
                case 7: return "club_week_boss";
                case 8: return "club_race";
                case 9: return "monster_test";
                default: return "other";
            }
        }

        /// <summary>配對找到對手的共用入口；確認對手類型後送出配對結果。</summary>
        static void OnMatchFound(bool opponentIsBot)
        {
            // 要求過 bot 的配對即使最後對到真人對手，一律記成 bot。
            string opponentType = _matchRequestedBot || opponentIsBot ? "bot" : "human";
            FinishMatchmaking("found", opponentType);
        }

        /// <summary>配對有結果；送出後這一場配對即結束。</summary>
        static void FinishMatchmaking(string result, string opponentType)
        {
            // Pending is cleared and the generation incremented before logging, so any outstanding
            // timeout watcher becomes a no-op.
            _matchPending = false;
            _matchGeneration++;

            // wait_ms is wall-clock milliseconds since the start, clamped at zero. For example, a
            // start at T and a found at T+4200 ms gives 4200.
            Log("matchmaking_result",
                ("mode", _matchMode),
                ("result", result),
                ("wait_ms", Math.Max(0, NowMs() - _matchStartMs)),
                ("opponent_type", opponentType));
        }

        /// <summary>配對逾時，是一個「配對有結果」。不受遊戲時間縮放影響。</summary>
        static async UniTaskVoid WatchMatchmakingTimeout(int generation)
        {
            // 180,000 ms is three minutes. The pending and generation check after the delay
            // decides whether this watcher still owns the attempt.
            await UniTask.Delay(MatchmakingTimeoutMs, true);

            // 已經有結果、或中途開始了新的一場，這個舊等待就不該動到它。
            if (!_matchPending || generation != _matchGeneration)
            {
                return;
            }

            FinishMatchmaking("timeout", null);
        }

        /// <summary>斷線重連失敗。</summary>
        static void FailReconnect()
        {
            // The reconnect failure is logged before battle_end because ClearBattle resets
            // _offlineSinceMs to 0, which would make offline_ms meaningless.
            LogReconnect(false);
            FinishBattle("disconnect");
        }

        /// <summary>斷線重連一次的結果，結果只分成功與失敗。</summary>
        static void LogReconnect(bool success)
        {
            // offline_ms is the current time minus the first drop time, clamped at zero.
            Log("battle_reconnect",
                ("success", success),
                ("offline_ms", Math.Max(0, NowMs() - _offlineSinceMs)));
        }

        static void FinishBattle(string result)
        {
            // ClearBattle runs after the log, removing the stored copy so the same battle is not
            // resent on the next launch.
            Log("battle_end", ("mode", _battleMode), ("result", result));
            ClearBattle();
        }

        static void ClearBattle()
        {
            _battleActive = false;
            _battleRoundId = 0;
            _offlineSinceMs = 0;

            // Removing the stored battle_end here covers both normal ends and unresolved results.
            AnalyticsPendingEventStore.Remove("battle_end");
        }

        /// <summary>自己的結果 --> win / draw / lose / surrender；判不出來回 null。</summary>
        static string ResolveResult(TableResult info)
        {
            Player self = FindSelf(info.Players);
            if (self == null)
            {
                return null;
            }

            // Win and tie return directly; every other value falls through to the lose check
            // below.
            switch (self.ResultType)
            {
                case ResultTypeWin:
                    return "win";
                case ResultTypeTie:
                    return "draw";
            }

            if (self.ResultType != ResultTypeLose)
            {
                // 非 0/1/2 的結果型態沒有對應語義，不猜勝負。
                return null;
            }

            // A loss counts as surrender when ResultMode marks surrender; otherwise it is lose.
            return info.ResultMode == ResultModeSurrender ? "surrender" : "lose";
        }

        static Player FindSelf(List<Player> players)
        {
            // Self is matched by account string; missing self info, an empty account or a null
            // list gives null.
            string account = CacheData.Inst.SelfInfo?.Account;
            if (players == null || string.IsNullOrEmpty(account))
            {
                return null;
            }

            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i].Account == account)
                {
                    return players[i];
                }
            }

            return null;
        }

        /// <summary>自己的卡組張數；讀不到就回 0，由呼叫端省略欄位。</summary>
        static int GetSelfDeckSize(List<Player> players)
        {
            Player self = FindSelf(players);
            if (self?.SkillIDs == null)
            {
                return 0;
            }

            int count = 0;
            // Counts the SkillIDs entries whose first value is non-zero, skipping null or empty
            // entries. For example, [[12],[0],[],[7,3]] gives 2.
            for (int i = 0; i < self.SkillIDs.Count; i++)
            {
                List<int> round = self.SkillIDs[i];
                if (round != null && round.Count > 0 && round[0] != 0)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>斷點裡有沒有 GameID==400（Battle）。</summary>
        static bool HasBattleBreakpoint(ReconnectInfo info)
        {
            if (info.List == null)
            {
                return false;
            }

            for (int i = 0; i < info.List.Count; i++)
            {
                if (info.List[i] != null && info.List[i].GameID == GameIdBattle)
                {
                    return true;
                }
            }

            return false;
        }

        static bool IsOpponentBot(string account)
        {
            if (string.IsNullOrEmpty(account) || account == CacheData.Inst.SelfInfo?.Account)
            {
                // 空帳號與自己都不算對手。
                return false;
            }

            // The comparison is ordinal, so a name that differs only in case is not treated as a
            // bot.
            for (int i = 0; i < BotAccounts.Length; i++)
            {
                if (string.Equals(BotAccounts[i], account, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>規則教學局與回放不算進對局分析。</summary>
        static bool ShouldSkip()
        {
            return TutorialData.Inst.IsTutorial || CacheData.Inst.EnterRecord;
        }

        static long NowMs()
        {
            // Wall-clock UTC milliseconds; the difference between two calls gives the elapsed
            // time, which is why the callers clamp negatives to zero.
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>服務還沒註冊就不送，不打斷正在進行的對戰流程。</summary>
        static void Log(string eventName, params (string Key, object Value)[] parameters)
        {
            // If the service is missing, the event is dropped without a warning.
            if (MonoSingleton<GeneralServiceLocator>.Inst.TryGetService(out AnalyticsService analytics))
            {
                analytics.Log(eventName, parameters);
            }
        }
    }
}
