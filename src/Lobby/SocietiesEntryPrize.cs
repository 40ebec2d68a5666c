/*
 * Runs a single async claim flow over static state that it shares with callbacks called from
 * outside. Run starts RunAsync, which first waits until the player is in the club room. It then
 * requests five records and counts them down as OnRecordArrived and OnRaceRecordArrived report
 * them. Next it builds claims and sends one request per claim, and OnClaimReplied marks each claim
 * as replies come in. Replied claims become popup sections, and after the player confirms, the
 * flow waits for the get-item close event. The finally block resets the shared state so a later
 * Run can start again.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Utility.Event;

namespace Lobby {
    /// <summary>社團週結算獎勵流程：進入社團室後取回週榜、週里程碑、社團評分、練度與社團競速五種領獎紀錄，
    /// 對尚未領取的獎勵送出領取請求，等伺服器回應後彈出獎勵視窗，確認後播放取得動畫。
    /// 各項獎勵各自請求，個別失敗或逾時的項目略過，其餘照常處理。
    /// </summary>
    public static class SocietiesEntryPrize {

        private const int RecordWaitMs = 2500;     // 五本結算紀錄取回等待上限
        private const int GetWaitMs = 5000;        // 各獎勵領取回應等待上限
        private const int GetItemWaitMs = 30000;   // 取得動畫播放等待上限
        private const int InfoOpenWaitMs = 16000;  // 等社團室資訊開啟的上限
        private const int LoginPopupWaitMs = 120000; // 等登入彈窗佇列空閒的上限
        /// <summary>
        /// OnClaimReplied checks this deadline before it matches a reply. RunAsync clears Claims
        /// after its own 5 s wait, so the window only matters while Claims still holds entries.
        /// </summary>
        private const float ClaimReplyWindowSec = 15f; // 核發回應等待時段（秒），自 SendAll 起算
        /// <summary>
        /// Set for the whole lifetime of RunAsync. Run returns early while it is set, and the
        /// arrival callbacks ignore input while it is clear.
        /// </summary>
        private static bool _running;
        public const string RaceRecordKey = "WeekPrize|RaceRecord";
        /// <summary>
        /// Counts the record replies still awaited. WaitRecordsAsync sets it to 5, and each arrival
        /// callback lowers it without going below zero.
        /// </summary>
        private static int _recordPending;
        private static SocietiesRaceGroupPrizeRecordInfo _raceRecord; // 競速獎勵紀錄
        /// <summary>
        /// Set by GetItemCloseListener. It is reset just before the animation so that an earlier
        /// close event cannot end the wait.
        /// </summary>
        private static bool _getItemClosed;
        private static GetItemCloseListener _listener;
        /// <summary>
        /// Records whether this class raised the waiting mask, so SetMask(false) only ends a mask
        /// it began and sends EndWaiting once.
        /// </summary>
        private static bool _masked;
        private static float _claimDeadline;                       // 核發回應等待截止時點（Time.realtimeSinceStartup）
        private static readonly List<SocietiesWeekPrizeClaim> Claims = new List<SocietiesWeekPrizeClaim>(); // 本次結算核發待辦

        public static bool IsRunning { get { return _running; } }

        /// <summary>
        /// The guards run before SetMask(true), so a rejected call never shows the mask. RunAsync
        /// is fire-and-forget, and its finally block lowers the mask.
        /// </summary>
        public static void Run() {
            if (_running) return;
            if (SocietiesDefine.MyClubID <= 0) return;
            if (!IsOnline()) return;
            SetMask(true);
            RunAsync().Forget();
        }

        public static void OnRecordArrived() {
            if (!_running) return;
            // Replies beyond the five requested cannot push the count below zero.
            if (_recordPending > 0) _recordPending--;
        }

        public static void OnRaceRecordArrived(SocietiesRaceGroupPrizeRecordInfo info) {
            if (!_running) return;
            // Only the latest race record is kept. A null info still counts as an arrival, and
            // RunAsync then skips race claims.
            _raceRecord = info;
            if (_recordPending > 0) _recordPending--;
        }

        /// <summary>核發回應入帳：依種類與來源鍵對上待辦即記為已回應，並存下獎勵。</summary>
        public static bool OnClaimReplied(SocietiesWeekPrizeKind kind, string source, int errorCode, List<SocietiesAwardInfo> awards) {
            // An empty Claims list means no batch is outstanding, either because nothing was sent
            // or because RunAsync already collected or cleared it, so the reply is rejected.
            if (Claims.Count == 0) return false;
            if (Time.realtimeSinceStartup > _claimDeadline) {
                Claims.Clear(); // 逾時視窗外的回應不再入帳，以免誤入下一輪結算的獎勵彈窗
                return false;
            }
            // Each reply marks at most one claim.
            SocietiesWeekPrizeClaim claim = FindPendingClaim(kind, source);
            if (claim == null) return false;
            claim.Replied = true;
            // A failed reply still counts as replied, so AllReplied does not keep waiting for it.
            // BuildSections receives that claim with Success false.
            claim.Success = errorCode == 0;
            claim.Awards = awards ?? new List<SocietiesAwardInfo>();
            return true;
        }

        private static async UniTaskVoid RunAsync() {
            // The close listener stays registered for the whole run and is removed in finally.
            _running = true;
            Subscribe();
            try {
                // 等進入社團室後才確認領取
                await WaitUntilAsync(() => IsInClubRoom() || !IsOnline(), InfoOpenWaitMs);
                // Re-checked because WaitUntilAsync returns false on timeout without throwing, so
                // a timeout or a disconnect ends the run here.
                if (!IsInClubRoom() || !IsOnline()) return;
                // Records are requested before BuildClaims runs. On the 2.5 s timeout the flow
                // continues anyway.
                await WaitRecordsAsync();
                List<SocietiesWeekPrizeClaim> eligible = SocietiesWeekPrizeDefine.BuildClaims(SocietiesPrizeRecordDefine.CurrentWeekID());
                // Remembers whether any race claim was sent, so the race info is refreshed only in
                // that case.
                int raceCount = 0;
                if (_raceRecord != null) {
                    List<SocietiesWeekPrizeClaim> raceClaims = SocietiesWeekPrizeDefine.BuildRaceClaims(_raceRecord);
                    raceCount = raceClaims.Count;
                    eligible.AddRange(raceClaims);
                }
                if (eligible.Count == 0) return;
                SendAll(eligible);
                // The flow moves on after 5 s even if some claims have no reply yet. Those claims
                // stay Replied false in the copy taken next.
                await WaitUntilAsync(AllReplied, GetWaitMs);
                // Claims is copied and then cleared, so any later reply is rejected by
                // OnClaimReplied and cannot change the sections being built.
                List<SocietiesWeekPrizeClaim> replied = new List<SocietiesWeekPrizeClaim>(Claims);
                Claims.Clear();
                if (raceCount > 0) RefreshRaceAfterClaim(); // 競速領取後刷新競速資訊
                List<SocietiesWeekPrizeSection> sections = SocietiesWeekPrizeDefine.BuildSections(replied);
                // The mask is lowered here, before the long waits for the info screen, the login
                // popups and the player's confirmation.
                SetMask(false);
                if (sections.Count == 0 || !IsOnline()) return;
                await WaitUntilAsync(() => CanvasSocietiesInfo.IsOpened || !IsOnline(), InfoOpenWaitMs);
                // IsInSocieties needs both a connection and an open info screen. A timeout leaves
                // it false and ends the run.
                if (!IsInSocieties()) return;
                // 等登入彈窗佇列空閒才彈獎勵視窗
                await WaitUntilAsync(() => !LobbyLoginPopupQueue.IsBusy || !IsOnline(), LoginPopupWaitMs);
                if (!IsInSocieties()) return;
                // Only a confirmed popup leads on to the animation. A disconnect while the popup
                // is open makes ShowPopupAsync return false.
                if (!await ShowPopupAsync(sections) || !IsInSocieties()) return;
                _getItemClosed = false;
                // 播放取得動畫；空清單自動略過
                if (Utility.SocietiesAwardPlay.ShowGetItem(SocietiesWeekPrizeDefine.AllAwards(sections))) {
                    // 等取得動畫關閉（GetItemClosed）或離線
                    await WaitUntilAsync(() => _getItemClosed || !IsOnline(), GetItemWaitMs);
                }
                return;
            }
            catch (Exception e) {
                // The exception is logged and swallowed, and finally still resets all shared
                // state.
                UnityEngine.Debug.LogWarning("[SocietiesEntryPrize] 週結算獎勵流程中止：" + e.Message);
            }
            finally {
                // Runs on every exit, including the early returns, so Claims, the race record, the
                // listener, the mask and _running are reset each time.
                Claims.Clear();
                _raceRecord = null;
                Unsubscribe();
                SetMask(false);
                _running = false;
            }
        }

        private static async UniTask WaitRecordsAsync() {
            // Five matches the five requests sent below: four club record refreshes and the race
            // record request.
            _recordPending = 5;
            // Cleared before sending so a race record from an earlier run cannot produce race
            // claims.
            _raceRecord = null;
            SocietiesRefresh.WeekBossClubRankPrizeGetRecord();
            SocietiesRefresh.WeekBossPrizeGetRecord();
            SocietiesRefresh.EvaluationPrizeGetRecord();
            SocietiesRefresh.PlanPrizeGetRecord();
            Singleton<ClientSend>.Inst.ClubRaceGroupPrizeGetRecord(RaceRecordKey);
            await WaitUntilAsync(() => _recordPending <= 0, RecordWaitMs);
        }

        /// <summary>競速獎勵送出領取後刷新社團競速資訊。</summary>
        private static void RefreshRaceAfterClaim() {
            // Skipped when no race info has been loaded yet or the client is offline.
            if (SocietiesRaceGroupDefine.LastInfo == null || !IsOnline()) return;
            Singleton<ClientSend>.Inst.ClubRaceGroupInfo();
        }

        private static void SendAll(List<SocietiesWeekPrizeClaim> claims) {
            // Claims is replaced rather than appended to, so each call starts a fresh batch.
            Claims.Clear();
            Claims.AddRange(claims);
            // 計時自送出起算
            _claimDeadline = Time.realtimeSinceStartup + ClaimReplyWindowSec;
            for (int i = 0; i < claims.Count; i++) {
                SocietiesWeekPrizeClaim claim = claims[i];
                switch (claim.Kind) {
                    case SocietiesWeekPrizeKind.Rank:
                        SocietiesRefresh.WeekBossRankPrizeGet(claim.WeekID, claim.Key);
                        break;
                    case SocietiesWeekPrizeKind.Milestone:
                        SocietiesRefresh.WeekBossPrizeGet(claim.WeekID, 0, claim.Key);
                        break;
                    case SocietiesWeekPrizeKind.Evaluation:
                        SocietiesRefresh.EvaluationPrizeGet(claim.WeekID, claim.Key);
                        break;
                    case SocietiesWeekPrizeKind.Plan:
                        SocietiesRefresh.PlanPrizeGet(claim.WeekID, claim.Key);
                        break;
                    case SocietiesWeekPrizeKind.RaceGroup: {
                        // claim.Race supplies the season, round and prize ID, and SourceOf derives
                        // the source argument from it.
                        SocietiesRaceGroupPrizeRecord info = claim.Race;
                        Singleton<ClientSend>.Inst.ClubRaceGroupPrizeGet(info.SeasonID,
                            SocietiesRaceGroupPrizeRecordDefine.SourceOf(info), info.Round, info.PrizeID, claim.Key);
                        break;
                    }
                }
            }
        }

        /// <summary>待辦是否皆已收到伺服器回應（失敗亦算已回應）。</summary>
        private static bool AllReplied() {
            // An empty Claims list counts as all replied, so the wait ends at once.
            for (int i = 0; i < Claims.Count; i++) {
                if (!Claims[i].Replied) return false;
            }
            return true;
        }

        /// <summary>
        /// Looks first for an unreplied claim of the same kind whose Key equals source. If none
        /// matches, an empty source or one starting with "WeekPrize|" falls back to the first
        /// unreplied claim of that kind, and any other source returns null. Example: kind Plan with
        /// source "x" and no key match returns null.
        /// </summary>
        private static SocietiesWeekPrizeClaim FindPendingClaim(SocietiesWeekPrizeKind kind, string source) {
            if (!string.IsNullOrEmpty(source)) {
                for (int i = 0; i < Claims.Count; i++) {
                    SocietiesWeekPrizeClaim claim = Claims[i];
                    if (!claim.Replied && claim.Kind == kind && claim.Key == source) return claim;
                }
                if (!source.StartsWith("WeekPrize|", StringComparison.Ordinal)) return null;
            }
            for (int i = 0; i < Claims.Count; i++) {
                SocietiesWeekPrizeClaim claim = Claims[i];
                if (!claim.Replied && claim.Kind == kind) return claim;
            }
            return null;
        }

        private static async UniTask<bool> ShowPopupAsync(List<SocietiesWeekPrizeSection> sections) {
            bool closed = false;
            bool confirmed = false;
            // The callback's bool becomes the result. Closing with false, or going offline before
            // the popup closes, yields false.
            CanvasSocietiesWeekPrize.Open(sections, ok => {
                confirmed = ok;
                closed = true;
            });
            // This wait has no timeout and ends only when the popup closes or the connection
            // drops.
            await UniTask.WaitUntil(() => closed || !IsOnline());
            return confirmed;
        }

        private static bool IsOnline() {
            // Online means the socket service exists and is open and the cache exists and is not
            // logged out.
            if (MonoSingleton<WebSocketService>.Inst == null || !MonoSingleton<WebSocketService>.Inst.IsOpen) return false;
            return Singleton<CacheData>.Inst != null && !Singleton<CacheData>.Inst.IsLogOut;
        }

        private static bool IsInClubRoom() {
            return Singleton<CacheData>.Inst != null && Singleton<CacheData>.Inst.InClubRoom;
        }

        private static bool IsInSocieties() {
            return IsOnline() && CanvasSocietiesInfo.IsOpened;
        }

        private static async UniTask<bool> WaitUntilAsync(Func<bool> predicate, int timeoutMs) {
            // Example: timeoutMs 2500 sets a deadline 2.5 s of unscaled real time from now.
            float deadline = Time.realtimeSinceStartup + timeoutMs / 1000f;
            // The predicate is checked before the deadline, so a condition that is already true
            // returns true even with a zero timeout. After that it is checked once per yielded
            // frame.
            while (!predicate()) {
                if (Time.realtimeSinceStartup >= deadline) return false;
                await UniTask.Yield();
            }
            return true;
        }

        private static void SetMask(bool on) {
            // Turning the mask off when this class never turned it on sends nothing.
            if (!on && !_masked) return;
            _masked = on;
            WaitingEvent.Trigger(on ? WaitingEventType.StartWaiting : WaitingEventType.EndWaiting, false);
        }

        private static void Subscribe() {
            // A second call keeps the existing listener instead of subscribing again.
            if (_listener != null) return;
            _listener = new GetItemCloseListener();
            EventMGR.Subscribe(_listener);
        }

        private static void Unsubscribe() {
            if (_listener == null) return;
            EventMGR.UnSubscribe(_listener);
            _listener = null;
        }

        private class GetItemCloseListener : IEventListener<ItemEvent> {
            public void OnEventTrigger(ItemEvent events) {
                // Only GetItemClosed matters; other item events are ignored.
                if (events.Type != ItemEventType.GetItemClosed) return;
                _getItemClosed = true;
            }
        }
    }
}
