/*
 * Holds relay progress data and the client-side cache. RelayResult is a settlement: per-character
 * baton outcomes plus new totals. RelayProgress is what the page reads, with lap values derived
 * from TotalBatons. RelayCache keeps one progress per event ID. It raises OnChanged on Set and
 * Apply but not when Get creates an empty entry. RelaySettlementBuffer applies a settlement to the
 * cache first, then queues the result tip.
 */
using System;
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility {
    [Serializable]
    public class RelayBaton {
        public int CharacterID;
        public int Added;
        public string Reason;  // COUNTED | ALREADY_TODAY | DAILY_LIMIT
        public bool NotPlayed;

        /// <summary>
        /// Derived from Reason each time, so an unrecognized reason string reads as Unknown.
        /// </summary>
        public RelayBatonState BatonState { get { return RelayDefine.StateOf(Reason); } }
    }

    [Serializable]
    public class RelayResult {
        public int EventID;
        public int TotalBatons;
        public int TodayBatons;
        public List<RelayBaton> Characters = new List<RelayBaton>();
        public List<int> TodayCharacterIDs = new List<int>();
    }

    // 面板用的累計值；結算以 RelayResult 覆寫。
    [Serializable]
    public class RelayProgress {
        public int EventID;
        public int TotalBatons;  // 累計章數
        public int TodayBatons;  // 今日章數
        public List<int> TodayCharacterIDs = new List<int>();

        public int Laps { get { return RelayDefine.LapsOf(TotalBatons); } }
        public int LapProgress { get { return RelayDefine.LapProgressOf(TotalBatons); } }
        /// <summary>
        /// One-based number of the card being filled. E.g. 8 batons give Laps 2, CurrentLap 3 and
        /// LapProgress 0.
        /// </summary>
        public int CurrentLap { get { return Laps + 1; } }
        public bool IsTodayFull { get { return TodayBatons >= RelayDefine.DailyBatonLimit; } }
    }

    public class RelayCache : Singleton<RelayCache> {
        public event Action<RelayProgress> OnChanged;

        private readonly Dictionary<int, RelayProgress> _progress = new Dictionary<int, RelayProgress>();

        public RelayProgress Get(int eventID) {
            RelayProgress progress;
            if (!_progress.TryGetValue(eventID, out progress)) {
                // A miss creates and stores an empty entry without raising OnChanged, so Get never
                // returns null.
                progress = new RelayProgress { EventID = eventID };
                _progress[eventID] = progress;
            }
            return progress;
        }

        /// <summary>
        /// Replaces the stored object, so holders of the old reference don't see the new values. A
        /// null list becomes empty before the entry is stored.
        /// </summary>
        public void Set(RelayProgress progress) {
            if (progress == null) return;
            if (progress.TodayCharacterIDs == null) progress.TodayCharacterIDs = new List<int>();
            _progress[progress.EventID] = progress;
            if (OnChanged != null) OnChanged(progress);
        }

        /// <summary>
        /// Unlike Set, this updates the existing object in place, so references already handed out
        /// see the new totals. A null ID list becomes empty.
        /// </summary>
        public void Apply(RelayResult result) {
            if (result == null) return;
            var progress = Get(result.EventID);
            progress.TotalBatons = result.TotalBatons;
            progress.TodayBatons = result.TodayBatons;
            progress.TodayCharacterIDs = result.TodayCharacterIDs ?? new List<int>();
            if (OnChanged != null) OnChanged(progress);
        }

        /// <summary>
        /// Clears all entries without raising OnChanged.
        /// </summary>
        public void Clear() { _progress.Clear(); }
    }

    public static class RelaySettlementBuffer {
        private const string SOURCE = "Relay";

        public static void OnSettlement(RelayResult result) {
            if (result == null) return;
            // The cache is updated before the tip is queued, so an open relay page reloads from
            // OnChanged right away.
            Singleton<RelayCache>.Inst.Apply(result);
            SeasonSettlementBuffer.OnSettlement(SOURCE, delegate {
                CanvasRelayResultTip.TryShow(result);
            });
        }
    }
}
