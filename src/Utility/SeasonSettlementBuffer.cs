/*
 * Holds season progress cards back until the battle result has been shown, with one slot per
 * source string. OnSettlement shows a card at once when a result was shown within the last 30
 * seconds and that source has not yet been paired with that result; otherwise it stores the card
 * as pending. OnResultShown stamps the result time and plays the pending cards that arrived within
 * the window, or every pending card if DeferResult was called since the last result. OnBattleStart
 * drops pending cards and the result time, and Reset also drops the slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 賽季進度結算必須與戰鬥結果錯開顯示：
    /// 先結算結果，稍後進度做為獨立卡片另行出現。
    /// 及時到達的進度結算會被緩衝，等戰鬥結果顯示後依收到順序接續播出；
    /// 延遲到達的進度結算與結果視為不成對，直接顯示以免進度永遠被吞掉。
    /// </summary>
    public static class SeasonSettlementBuffer
    {
        private const float PAIR_WINDOW_SEC = 30f;

        private class Slot
        {
            public Action Pending;
            public float PendingAt;
            /// <summary>
            /// Result timestamp this slot was last paired with, so each source shows at most one
            /// card per result without buffering.
            /// </summary>
            public float PairedResultAt = float.MinValue;
        }

        private static readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>();
        private static float _resultShownAt = float.MinValue;
        private static bool _isResultDeferred;

        /// <summary>標記結果已被延後。</summary>
        public static void DeferResult()
        {
            _isResultDeferred = true;
        }

        /// <summary>
        /// 進度結算到達（show 為出卡的動作）。
        /// 結果方已經出完且尚未超過作用期時直接顯示，否則緩衝。
        /// </summary>
        public static void OnSettlement(string source, Action show)
        {
            if (show == null)
            {
                return;
            }

            Slot slot = GetSlot(source);
            float now = Time.realtimeSinceStartup;
            // The initial float.MinValue makes the difference huge, so every card is buffered
            // until a result is shown. Example: with a result at 100 s, a card at 110 s shows at
            // once, and a second card from the same source at 115 s is buffered for the next
            // result.
            bool resultStillInEffect = now - _resultShownAt <= PAIR_WINDOW_SEC;
            if (resultStillInEffect && slot.PairedResultAt != _resultShownAt)
            {
                slot.PairedResultAt = _resultShownAt;
                slot.Pending = null;
                show();
            }
            else
            {
                // A newer pending card replaces an older one, so each source keeps only its latest
                // card.
                slot.Pending = show;
                slot.PendingAt = now;
            }
        }

        /// <summary>結果出畫面時呼叫，接續播放緩衝的進度結算。</summary>
        public static void OnResultShown()
        {
            float now = Time.realtimeSinceStartup;
            _resultShownAt = now;
            bool deferResult = _isResultDeferred;
            _isResultDeferred = false;

            var shows = new List<Action>();
            foreach (Slot slot in _slots.Values)
            {
                Action pending = slot.Pending;
                // Pending is cleared even when the card is too old, so a stale card is dropped and
                // does not play later.
                slot.Pending = null;
                if (pending == null)
                {
                    continue;
                }
                if (deferResult || now - slot.PendingAt <= PAIR_WINDOW_SEC)
                {
                    // 結果被延後時強制配對，否則 slot 會在 30 秒後過期。
                    slot.PairedResultAt = now;
                    shows.Add(pending);
                }
            }
            // Cards run after the loop, so a card that adds a slot cannot change the dictionary
            // while it is being enumerated.
            foreach (Action show in shows)
            {
                show();
            }
        }

        /// <summary>新戰鬥開始時清掉未播的緩衝，避免殘留到下一場誤顯示。</summary>
        public static void OnBattleStart()
        {
            _resultShownAt = float.MinValue;
            _isResultDeferred = false;
            foreach (Slot slot in _slots.Values)
            {
                slot.Pending = null;
            }
            CanvasRelayResultTip.ClearForNewBattle();
        }

        public static void Reset()
        {
            _slots.Clear();
            _resultShownAt = float.MinValue;
            _isResultDeferred = false;
        }

        private static Slot GetSlot(string source)
        {
            // A null source and an empty source share one slot.
            string key = source ?? string.Empty;
            if (_slots.TryGetValue(key, out Slot slot))
            {
                return slot;
            }

            slot = new Slot();
            _slots[key] = slot;
            return slot;
        }
    }
}
