/*
 * Mirrors on the client a mini game that the server runs: starting a level, settling a cleared
 * run, listing past runs and claiming coin rewards are requests sent through ClientSend, and the
 * matching On* handlers answer them. Each pending request waits in a dictionary keyed by the value
 * the server echoes back as the reply's source: the level id for starts and the start id for
 * finishes and claims. That lets each reply find its own caller even when several requests are in
 * flight. Start calls wait until a list reply has restored the level records and any open run id.
 * A successful finish that earns new coins triggers a reward claim before the settle callback
 * runs, and a room reconnect fails everything pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 迷你遊戲的伺服器模式桌面（起關算分、進度與未完成局都在伺服器）。
    /// 每筆請求都帶自己的編號（EventID + LevelID + StartID）；回應的 Source 原樣帶回，
    /// 用它配回「哪一筆請求」而不是「當下在不在某一關」，所以快速翻關也不會串台。
    /// 沒有任何進度存本機 PlayerPrefs。
    /// </summary>
    public class ThemeMiniGameNetService : IThemeMiniGameService, IEventListener<BaseService.BaseServiceEvent>
    {
        public ThemeMiniGameNetService()
        {
            // Subscribes so that room reconnect events reach OnEventTrigger.
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        /// <summary>
        /// Ignores every event type except a room reconnect.
        /// </summary>
        public void OnEventTrigger(BaseService.BaseServiceEvent e)
        {
            if (e.Type != BaseService.BaseServiceEventType.RoomReconnect) return;

            // Every in-flight start, settle, queued start and settle waiting on a claim gets its
            // callback with an error or empty reply, so no caller is left waiting. The sync flags
            // are cleared so the next Start or RequestList fetches the list again.
            FailAllStarts(null);
            FailAllSettles(null);
            FailAllWaitingList();
            FailAllClaimWaiting(null);
            _unfinishedSynced = false;
            _listRequested = false;
            // Clearing the claiming set lets the next list reply claim any rewards that are still
            // unclaimed.
            _claiming.Clear();
        }

        /// <summary>
        /// Compared against a failed finish's ErrString field to choose the too-short reply or the
        /// skipped-level reply.
        /// </summary>
        private const string ERR_DURATION = "mini game duration insufficient";
        private const string ERR_SKIPPED = "mini game level skipped";

        /// <summary>
        /// Set to true only by a successful list reply, and until then Start calls are queued.
        /// </summary>
        private bool _unfinishedSynced;
        /// <summary>
        /// Blocks a duplicate RequestList while a list request is outstanding.
        /// </summary>
        private bool _listRequested;

        /// <summary>
        /// Records by event id and then level number, restored from the list and updated by start
        /// and finish replies.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, ThemeMiniGameLevelRecord>> _records
            = new Dictionary<int, Dictionary<int, ThemeMiniGameLevelRecord>>();
        /// <summary>
        /// Keyed by level id, the value that OnStart parses from the reply's source. A second start
        /// for the same level replaces the first entry and its callback.
        /// </summary>
        private readonly Dictionary<int, PendingStart> _starting = new Dictionary<int, PendingStart>();
        /// <summary>
        /// Keyed by start id, which the finish reply echoes as its source.
        /// </summary>
        private readonly Dictionary<string, PendingSettle> _settling = new Dictionary<string, PendingSettle>();
        /// <summary>
        /// Coins per event, stored per start id so that a run reported by both a finish reply and a
        /// list reply counts once.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, int>> _earnedCoin
            = new Dictionary<int, Dictionary<string, int>>();

        /// <summary>
        /// Id of a run the server still has open. It goes out with the next start for reuse and is
        /// cleared when that run finishes or the reuse fails.
        /// </summary>
        private string _unfinishedStartId = string.Empty;
        /// <summary>
        /// Starts requested before the first list reply, replayed by OnList.
        /// </summary>
        private readonly List<WaitingStart> _waitingList = new List<WaitingStart>();
        /// <summary>
        /// Start ids with a reward request outstanding.
        /// </summary>
        private readonly HashSet<string> _claiming = new HashSet<string>();
        /// <summary>
        /// Settle replies held back until the reward claim for their start id returns.
        /// </summary>
        private readonly Dictionary<string, PendingClaim> _claimWaiting = new Dictionary<string, PendingClaim>();

        private const string FieldFinishedAt = "FinishedAt";
        private const string FieldRewardCoin = "RewardCoin";
        private const string FieldRewardClaimed = "RewardClaimed";
        private const string FieldStartID = "StartID";
        private const string FieldBestStar = "BestStar";
        private const string FieldDuplicate = "Duplicate";
        private const string FieldErrString = "ErrString";

        /// <summary>
        /// Sends at most one list request: nothing is sent after a successful sync or while a
        /// request is outstanding.
        /// </summary>
        public void RequestList()
        {
            if (_unfinishedSynced || _listRequested) return;
            _listRequested = true;
            ClientSend.Inst.SeasonactivityMinigameList();
        }

        /// <summary>
        /// Hands the callback copies, so the caller cannot change the stored records. An unknown
        /// event gives an empty dictionary, and the callback runs synchronously.
        /// </summary>
        public void LoadRecords(int eventId, Action<Dictionary<int, ThemeMiniGameLevelRecord>> callback)
        {
            var copy = new Dictionary<int, ThemeMiniGameLevelRecord>();
            if (_records.TryGetValue(eventId, out var stored))
            {
                foreach (var pair in stored)
                {
                    copy[pair.Key] = new ThemeMiniGameLevelRecord
                    {
                        BestStars = pair.Value.BestStars,
                        Attempts  = pair.Value.Attempts,
                        Played    = pair.Value.Played,
                        NeedPrev  = pair.Value.NeedPrev,
                    };
                }
            }
            callback?.Invoke(copy);
        }

        public void Start(int eventId, int levelNo, Action<ThemeMiniGameStartReply> callback)
        {
            // Before sync the request is queued and a list request is sent even if one is already
            // outstanding.
            if (!_unfinishedSynced)
            {
                _waitingList.Add(new WaitingStart { EventId = eventId, LevelNo = levelNo, Callback = callback });
                _listRequested = true;
                ClientSend.Inst.SeasonactivityMinigameList();
                return;
            }

            SendStart(eventId, levelNo, callback);
        }

        /// <summary>
        /// Adds the coins of all runs of the event: runs paying 30 and 20 give 50, and an unknown
        /// event gives 0.
        /// </summary>
        public int GetEarnedCoin(int eventId)
        {
            return _earnedCoin.TryGetValue(eventId, out var startToCoin)
                ? startToCoin.Values.Sum()
                : 0;
        }

        private void RecordEarnedCoin(int eventId, string startId, int rewardCoin)
        {
            // Runs without an id or without a positive reward are not stored.
            if (string.IsNullOrEmpty(startId) || rewardCoin <= 0) return;
            if (!_earnedCoin.TryGetValue(eventId, out var startToCoin))
            {
                startToCoin = new Dictionary<string, int>();
                _earnedCoin[eventId] = startToCoin;
            }
            // Assigning by start id overwrites instead of adding, so a run reported more than once
            // keeps one value.
            startToCoin[startId] = rewardCoin;
        }
        
        /// <summary>
        /// A level is blocked when the frame's previous-level rule says so, or, once synced, when
        /// starting it would skip a level.
        /// </summary>
        public bool IsBlockedByPrev(int eventId, int levelNo)
        {
            _records.TryGetValue(eventId, out var records);
            return ThemeMiniGameFrame.IsBlockedByPrev(records, levelNo)
                   || (_unfinishedSynced && ThemeMiniGameFrame.IsSkippingLevel(records, levelNo));
        }

        private void SendStart(int eventId, int levelNo, Action<ThemeMiniGameStartReply> callback)
        {
            // A blocked level is answered at once with the need-previous text and nothing is sent.
            if (IsBlockedByPrev(eventId, levelNo))
            {
                callback?.Invoke(new ThemeMiniGameStartReply { Error = ThemeMiniGameFrame.NeedPrevText });
                return;
            }

            var row = MiniGameLevelTable.Inst.GetByEvent(eventId).Find(level => level.LEVEL_NO == levelNo);
            // A level number missing from the table gets an empty reply and nothing is sent.
            if (row == null)
            {
                callback?.Invoke(new ThemeMiniGameStartReply());
                return;
            }

            var req = new PendingStart
            {
                EventId = eventId,
                LevelNo = levelNo,
                LevelId = row.MINIGAME_LEVEL_ID,
                ReuseStartId = _unfinishedStartId,
                Callback = callback
            };
            // Stored under the table's level id because OnStart looks the request up by that id.
            _starting[req.LevelId] = req;
            ClientSend.Inst.SeasonactivityMinigameStart(eventId, req.LevelId, req.ReuseStartId);
        }

        public void Settle(int eventId, ThemeMiniGameSession session, ThemeMiniGameResult result, Action<ThemeMiniGameSettleReply> callback)
        {
            // An uncleared run is answered locally from the stored stars and never reaches the
            // server, so _unfinishedStartId still holds the open run for the next start to reuse.
            if (!result.Cleared)
            {
                callback?.Invoke(LocalReply(eventId, session.Level));
                return;
            }

            // The start id given by the earlier start reply is the key that OnFinish uses to find
            // this settle.
            _settling[session.StartId] = new PendingSettle { EventId = eventId, LevelNo = session.Level, Callback = callback };
            ClientSend.Inst.SeasonactivityMinigameFinish(session.StartId, result.Stars);
        }

        public void OnStart(JObject data)
        {
            // If the source does not parse, levelId stays 0 and is looked up like any other key.
            int.TryParse(ThemeSeasonNet.SourceOf(data), out var levelId);

            var isError = ThemeSeasonNet.TryGetError(data, out var error);
            // A reply that matches no pending start but carries an error fails every pending
            // start, because it cannot be tied to one caller.
            if (!_starting.TryGetValue(levelId, out var req))
            {
                if (isError) FailAllStarts(error);
                return;
            }

            if (isError)
            {
                // When the failed request tried to reuse an open run, the id is dropped and the
                // start is sent again without it. The entry stays in _starting so that the retry's
                // reply reaches the same caller. Only one retry happens because ReuseStartId is
                // now empty.
                if (!string.IsNullOrEmpty(req.ReuseStartId))
                {
                    if (_unfinishedStartId == req.ReuseStartId) _unfinishedStartId = string.Empty;
                    req.ReuseStartId = string.Empty;
                    ClientSend.Inst.SeasonactivityMinigameStart(req.EventId, req.LevelId, "");
                    return;
                }

                _starting.Remove(levelId);
                req.Callback?.Invoke(new ThemeMiniGameStartReply { Error = error ?? string.Empty });
                return;
            }

            _starting.Remove(levelId);
            // On success the attempt is counted locally and the new start id becomes the open run
            // that Settle will finish.
            var record = GetOrAddRecord(req.EventId, req.LevelNo);
            record.Played = true;
            record.Attempts++;
            _unfinishedStartId = data.Value<string>(FieldStartID) ?? string.Empty;
            req.Callback?.Invoke(new ThemeMiniGameStartReply
            {
                Ok = true,
                StartId = _unfinishedStartId,
                Attempt = record.Attempts
            });
        }

        public void OnFinish(JObject data)
        {
            var startId = ThemeSeasonNet.SourceOf(data);

            var isError = ThemeSeasonNet.TryGetError(data, out var error);
            // Same matching rule as OnStart: an unmatched error fails every pending settle.
            if (!_settling.TryGetValue(startId, out var req))
            {
                if (isError) FailAllSettles(error);
                return;
            }

            _settling.Remove(startId);
            if (isError)
            {
                req.Callback?.Invoke(BuildFinishErrorReply(data, req, error));
                return;
            }

            // The run is closed, so the next start must not offer it for reuse.
            if (_unfinishedStartId == startId) _unfinishedStartId = string.Empty;
            var isDuplicate = data.Value<bool?>(FieldDuplicate) ?? false;
            var rewardCoin = data.Value<int?>(FieldRewardCoin) ?? 0;
            RecordEarnedCoin(req.EventId, startId, rewardCoin);

            var reply = ApplyFinishSuccess(data, req, isDuplicate, rewardCoin);

            // New coins hold the settle reply until OnRewardGet returns the claim. Duplicate runs
            // and runs paying no coins are answered right away.
            if (rewardCoin > 0 && !isDuplicate)
            {
                _claimWaiting[startId] = new PendingClaim { Reply = reply, Callback = req.Callback };
                ClaimReward(startId);
                return;
            }
            req.Callback?.Invoke(reply);
        }

        private ThemeMiniGameSettleReply BuildFinishErrorReply(JObject data, PendingSettle pending, string error)
        {
            var reply = LocalReply(pending.EventId, pending.LevelNo);
            var message = data.Value<string>(FieldErrString);
            // A too-short run keeps Ok as true from LocalReply and only sets TooShort, so the
            // caller gets the stored stars without an error.
            if (message == ERR_DURATION) { reply.TooShort = true; return reply; }

            reply.Ok = false;
            // A skipped level marks NeedPrev on its record and reports the shared need-previous
            // text.
            if (message == ERR_SKIPPED)
            {
                GetOrAddRecord(pending.EventId, pending.LevelNo).NeedPrev = true;
                reply.Error = ThemeMiniGameFrame.NeedPrevText;
            }
            else reply.Error = error ?? string.Empty;

            return reply;
        }

        private ThemeMiniGameSettleReply ApplyFinishSuccess(JObject data, PendingSettle pending, bool isDuplicate, int rewardCoin)
        {
            var row = MiniGameLevelTable.Inst.GetByEvent(pending.EventId).Find(level => level.LEVEL_NO == pending.LevelNo);
            var record = GetOrAddRecord(pending.EventId, pending.LevelNo);
            // The server's best stars are used, and the stored value only when the field is
            // absent.
            var bestStars = data.Value<int?>(FieldBestStar) ?? record.BestStars;

            var reply = new ThemeMiniGameSettleReply
            {
                Ok = true,
                PrevStars = record.BestStars,
                BestStars = bestStars,
                EventEnded = ThemeMiniGameFrame.IsEnded(pending.EventId, SeasonTime.NowMs())
            };

            // A duplicate finish reports no change in stars and builds no grants.
            if (isDuplicate)
            {
                reply.PrevStars = bestStars;
            }
            else if (!reply.EventEnded)
            {
                // The local previous stars may be out of date, so the previous value is the one
                // whose grant coins match what the server paid.
                reply.PrevStars = ResolvePrevStars(row, record.BestStars, bestStars, rewardCoin);
                reply.Grants.AddRange(ThemeMiniGameFrame.CalcGrants(row, reply.PrevStars, bestStars));
            }

            // The stored best never goes down. Clearing NeedPrev on this level and on the next
            // one, if it has a record, unblocks progress after a cleared finish.
            record.BestStars = System.Math.Max(record.BestStars, bestStars);
            record.NeedPrev = false;
            if (_records.TryGetValue(pending.EventId, out var levelRecords)
                && levelRecords.TryGetValue(pending.LevelNo + 1, out var nextRecord))
            {
                nextRecord.NeedPrev = false;
            }

            return reply;
        }

        public void OnList(JObject data)
        {
            // Cleared first so that any reply, even an error, allows a new list request.
            _listRequested = false;
            if (!ThemeSeasonNet.TryGetError(data, out _))
            {
                var starts = data["Starts"] as JArray ?? new JArray();

                // An open run already known locally is kept. Otherwise the first entry with no
                // FinishedAt and a non-empty id becomes the run to reuse.
                if (string.IsNullOrEmpty(_unfinishedStartId))
                {
                    var unfinished = starts.FirstOrDefault(start =>
                        (start.Value<long?>(FieldFinishedAt) ?? 0L) == 0L
                        && !string.IsNullOrEmpty(start.Value<string>(FieldStartID)));
                    _unfinishedStartId = unfinished?.Value<string>(FieldStartID) ?? string.Empty;
                }

                // Finished runs with a positive reward that is still unclaimed are claimed now. No
                // settle reply waits on these claims, so their replies only refresh the season
                // coin.
                foreach (var start in starts)
                {
                    if ((start.Value<long?>(FieldFinishedAt) ?? 0L) <= 0L) continue;
                    if ((start.Value<long?>(FieldRewardCoin) ?? 0L) <= 0L) continue;

                    if ((start.Value<bool?>(FieldRewardClaimed) ?? false)) continue;

                    ClaimReward(start.Value<string>(FieldStartID));
                }

                RestoreRecords(starts);
                // Only a successful reply marks the service as synced. After an error it stays
                // unsynced.
                _unfinishedSynced = true;
            }

            // Queued starts are released on every reply, error or not. The list is copied and
            // cleared first so that a callback calling Start again, which after an error queues
            // another entry, does not change the list being iterated.
            var waiting = _waitingList.ToList();
            _waitingList.Clear();
            foreach (var item in waiting)
                SendStart(item.EventId, item.LevelNo, item.Callback);
        }

        /// <summary>
        /// Rebuilds records from every listed run: each run marks its level as played, raises the
        /// best stars, records finished rewards and counts as one attempt.
        /// </summary>
        private void RestoreRecords(JArray starts)
        {
            var attemptsByLevel = new Dictionary<int, int>();
            foreach (var start in starts)
            {
                var levelId = start.Value<int?>("LevelID") ?? 0;
                var eventId = start.Value<int?>("EventID") ?? 0;
                var row = MiniGameLevelTable.Inst.GetByEvent(eventId).Find(level => level.MINIGAME_LEVEL_ID == levelId);
                // Runs whose level id, defaulting to 0 when absent, is not in the event's table
                // are skipped.
                if (row == null) continue;

                var record = GetOrAddRecord(eventId, row.LEVEL_NO);
                record.Played = true;
                var finishedAt = start.Value<long?>(FieldFinishedAt) ?? 0L;
                if (finishedAt > 0L)
                {
                    RecordEarnedCoin(
                        eventId,
                        start.Value<string>(FieldStartID),
                        start.Value<int?>(FieldRewardCoin) ?? 0);
                }
                record.BestStars = System.Math.Max(record.BestStars, start.Value<int?>(FieldBestStar) ?? 0);
                // The count is keyed by level id alone, and Max keeps a higher local count: three
                // listed runs and a local count of 4 leave 4.
                attemptsByLevel.TryGetValue(levelId, out var count);
                attemptsByLevel[levelId] = count + 1;
                record.Attempts = System.Math.Max(record.Attempts, attemptsByLevel[levelId]);
            }
        }

        public void OnRewardGet(JObject data)
        {
            var startId = ThemeSeasonNet.SourceOf(data);
            var isError = ThemeSeasonNet.TryGetError(data, out var error);
            
            // The source is the start id. A reply for an id that is not being claimed is ignored
            // unless it carries an error, which clears the claiming set and fails every held
            // settle reply.
            if (!_claiming.Remove(startId))
            {
                if (isError) { _claiming.Clear(); FailAllClaimWaiting(error); }
                return;
            }

            // The season coin is refreshed only on success, and the held settle reply is released
            // either way.
            if (!isError) ThemeSeasonNet.RequestSeasonCoin();
            FinishClaimWaiting(startId, isError, error);
        }
        
        private void FinishClaimWaiting(string startId, bool isError, string error)
        {
            // Claims started from OnList have no held reply, so nothing is invoked for them.
            if (!_claimWaiting.TryGetValue(startId, out var pending)) return;
            _claimWaiting.Remove(startId);
            if (isError) MarkClaimFailed(pending.Reply, error);
            pending.Callback?.Invoke(pending.Reply);
        }

        private void FailAllClaimWaiting(string error)
        {
            var pendings = _claimWaiting.Values.ToList();
            _claimWaiting.Clear();
            foreach (var pending in pendings)
            {
                MarkClaimFailed(pending.Reply, error);
                pending.Callback?.Invoke(pending.Reply);
            }
        }

        /// <summary>
        /// Ok is left unchanged, while the grants are cleared so that a failed claim shows no
        /// rewards.
        /// </summary>
        private static void MarkClaimFailed(ThemeMiniGameSettleReply reply, string error)
        {
            reply.ClaimFailed = true;
            reply.Grants.Clear();
            reply.Error = error ?? string.Empty;
        }

        /// <summary>
        /// Unlike the reconnect handler, drops pending requests without invoking their callbacks.
        /// </summary>
        public void Reset()
        {
            _records.Clear();
            _earnedCoin.Clear();
            _starting.Clear();
            _settling.Clear();
            _waitingList.Clear();
            _claiming.Clear();
            _claimWaiting.Clear();
            _unfinishedStartId = string.Empty;
            _unfinishedSynced = false;
            _listRequested = false;
        }

        private void ClaimReward(string startId)
        {
            // Empty ids and ids already being claimed are skipped, so a run listed again while its
            // claim is outstanding is not claimed twice.
            if (string.IsNullOrEmpty(startId) || !_claiming.Add(startId)) return;
            ClientSend.Inst.SeasonactivityMinigameRewardGet(startId);
        }

        private static int ResolvePrevStars(MiniGameLevelClass row, int localPrev, int bestStars, int rewardCoin)
        {
            // The smaller of the local and best stars is kept when the table row is missing or its
            // coins already match the reward.
            if (row == null || SumCoin(row, localPrev, bestStars) == rewardCoin)
                return System.Math.Min(localPrev, bestStars);

            // Otherwise candidates are tried from the best stars downwards. With local 0 and best
            // 3, values 3, 2, 1 and 0 are tried in turn, the first whose coins equal the reward
            // wins, and if none matches the smaller value is used.
            for (var candidate = bestStars; candidate >= 0; candidate--)
            {
                if (SumCoin(row, candidate, bestStars) == rewardCoin) return candidate;
            }
            return System.Math.Min(localPrev, bestStars);
        }

        private static int SumCoin(MiniGameLevelClass row, int prevStars, int newStars)
        {
            return ThemeMiniGameFrame.CalcGrants(row, prevStars, newStars).Sum(grant => grant.Coin);
        }

        /// <summary>
        /// Builds a reply with no change in stars from the stored record, and creates an empty
        /// record if none exists.
        /// </summary>
        private ThemeMiniGameSettleReply LocalReply(int eventId, int levelNo)
        {
            var record = GetOrAddRecord(eventId, levelNo);
            return new ThemeMiniGameSettleReply
            {
                Ok = true,
                PrevStars = record.BestStars,
                BestStars = record.BestStars,
                EventEnded = ThemeMiniGameFrame.IsEnded(eventId, SeasonTime.NowMs())
            };
        }

        /// <summary>
        /// Creates missing event and level entries, so callers always get the stored record itself
        /// and may change it.
        /// </summary>
        private ThemeMiniGameLevelRecord GetOrAddRecord(int eventId, int levelNo)
        {
            if (!_records.TryGetValue(eventId, out var levelRecords))
            {
                levelRecords = new Dictionary<int, ThemeMiniGameLevelRecord>();
                _records[eventId] = levelRecords;
            }
            if (!levelRecords.TryGetValue(levelNo, out var record))
            {
                record = new ThemeMiniGameLevelRecord();
                levelRecords[levelNo] = record;
            }
            return record;
        }

        private void FailAllStarts(string error)
        {
            // Copying and clearing before invoking keeps callbacks that send new starts from being
            // cleared or disturbing the loop.
            var pendings = _starting.Values.ToList();
            _starting.Clear();
            foreach (var pending in pendings)
                pending.Callback?.Invoke(new ThemeMiniGameStartReply { Error = error ?? string.Empty });
        }

        private void FailAllWaitingList()
        {
            var waiters = _waitingList.ToList();
            _waitingList.Clear();
            foreach (var waiter in waiters)
                waiter.Callback?.Invoke(new ThemeMiniGameStartReply());
        }

        private void FailAllSettles(string error)
        {
            var pendings = _settling.Values.ToList();
            _settling.Clear();
            foreach (var pending in pendings)
            {
                // A failed settle carries the stored stars with Ok set to false.
                var reply = LocalReply(pending.EventId, pending.LevelNo);
                reply.Ok = false;
                reply.Error = error ?? string.Empty;
                pending.Callback?.Invoke(reply);
            }
        }

        private class PendingStart
        {
            public int EventId;
            public int LevelNo;
            public int LevelId;
            public Action<ThemeMiniGameStartReply> Callback;
            /// <summary>
            /// Emptied after one failed reuse so that the retry is sent without it.
            /// </summary>
            public string ReuseStartId = string.Empty;
        }

        private class PendingSettle
        {
            public int EventId;
            public int LevelNo;
            public Action<ThemeMiniGameSettleReply> Callback;
        }

        private class WaitingStart
        {
            public int EventId;
            public int LevelNo;
            public Action<ThemeMiniGameStartReply> Callback;
        }

        private class PendingClaim
        {
            /// <summary>
            /// The settle reply built at finish, released by OnRewardGet and marked as failed if
            /// the claim fails.
            /// </summary>
            public ThemeMiniGameSettleReply Reply;
            public Action<ThemeMiniGameSettleReply> Callback;
        }
    }
}
