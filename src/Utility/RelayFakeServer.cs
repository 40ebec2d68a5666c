/*
 * Simulates relay progress on the client for testing, without a server. Each operation copies the
 * cached progress before changing it. NextDay, GiveBatons and Reset write the result back with
 * RelayCache.Set, which notifies listeners. SimulateBattle only returns a RelayResult shaped like
 * a settlement and leaves the cache untouched. Day counts fake days and is not read by the relay
 * logic.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility {
    // 試玩用的假 server，讓面板能在本機開起來。
    // 只在 RelayFakeServer.Enabled = true 時啟用；正式環境一律關掉。
    public static class RelayFakeServer {
        public const int FakeEventID = 990001;

        private static bool _enabled;
        public static bool Enabled {
            // Both the flag and a non-Live environment are required, so setting the flag has no
            // effect on Live.
            get { return _enabled && Singleton<StaticData>.Inst.Environment != Environment.Live; }
            set { _enabled = value; }
        }
        public static int Day { get; private set; } = 1;

        public static int ResolveEventID() {
            var current = RelayDefine.FindCurrentEvent();
            // Unlike the page's ResolveEventID, this falls back to the fake ID whether or not the
            // fake server is enabled.
            return current != null ? current.EVENT_ID : FakeEventID;
        }

        // notPlayedFrom：從第幾隻開始標成「沒上場」。-1 表示全部有上場。
        public static RelayResult SimulateBattle(int eventID, IList<int> characterIDs, int notPlayedFrom = -1) {
            // Works on a copy, so the cached object is not changed until a result is applied.
            var progress = Clone(Singleton<RelayCache>.Inst.Get(eventID));
            var result = new RelayResult { EventID = eventID };

            for (int i = 0; i < characterIDs.Count; ++i) {
                int characterID = characterIDs[i];
                RelayBatonState state;
                // Checks are made in this order, so a character who already checked in reads as
                // AlreadyRanToday even on a full day. A duplicate ID in one battle is also caught
                // here, since its first occurrence was just added. E.g. today [A] with
                // [A,B,C,D,E]: A is already ran, B to D are counted (today reaches 4), and E is
                // daily full.
                if (progress.TodayCharacterIDs.Contains(characterID)) {
                    state = RelayBatonState.AlreadyRanToday;
                }
                else if (progress.TodayBatons >= RelayDefine.DailyBatonLimit) {
                    state = RelayBatonState.DailyFull;
                }
                else {
                    state = RelayBatonState.Counted;
                    progress.TotalBatons++;
                    progress.TodayBatons++;
                    progress.TodayCharacterIDs.Add(characterID);
                }

                result.Characters.Add(new RelayBaton {
                    CharacterID = characterID,
                    Added = state == RelayBatonState.Counted ? 1 : 0,
                    Reason = RelayDefine.ReasonOf(state),
                    NotPlayed = notPlayedFrom >= 0 && i >= notPlayedFrom,
                });
            }

            result.TotalBatons = progress.TotalBatons;
            result.TodayBatons = progress.TodayBatons;
            // The result shares the cloned list rather than the cache's list.
            result.TodayCharacterIDs = progress.TodayCharacterIDs;
            return result;
        }

        public static void NextDay(int eventID) {
            Day++;
            var progress = Clone(Singleton<RelayCache>.Inst.Get(eventID));
            progress.TodayBatons = 0;
            // Only today's counts reset; the total batons and laps are kept.
            progress.TodayCharacterIDs.Clear();
            Singleton<RelayCache>.Inst.Set(progress);
        }

        public static void GiveBatons(int eventID, int batons) {
            var progress = Clone(Singleton<RelayCache>.Inst.Get(eventID));
            progress.TotalBatons += batons;
            Singleton<RelayCache>.Inst.Set(progress);
        }

        // 清乾淨該期狀態。
        public static void Reset(int eventID) {
            Day = 1;
            Singleton<RelayCache>.Inst.Set(new RelayProgress { EventID = eventID });
        }

        /// <summary>
        /// A new list is made so that changes to the copy never reach the cached list.
        /// </summary>
        private static RelayProgress Clone(RelayProgress source) {
            // 回新物件，不動快取裡的原物件。
            return new RelayProgress {
                EventID = source.EventID,
                TotalBatons = source.TotalBatons,
                TodayBatons = source.TodayBatons,
                TodayCharacterIDs = new List<int>(source.TodayCharacterIDs),
            };
        }
    }
}
