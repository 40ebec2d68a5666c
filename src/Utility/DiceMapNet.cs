/*
 * Routes dice-map queries and rolls to DiceMapFakeServer when it is enabled. Otherwise it logs a
 * warning, and for rolls it pushes an error reply into DiceMapCache. Roll keeps one pending
 * request ID. DiceMapCache.ApplyRoll clears it through OnRollReplied when a reply carrying that ID
 * arrives.
 */
using System;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    // 環島 service: 查詢/擲骰。正式封包尚未接上,這裡先做 fake。
    public static class DiceMapNet
    {
        static string _pendingRequestID;
        static int _pendingEventID;
        static bool _pendingAll;

        // service 確認: 用 EVENT_ID 查狀態。
        public static void Query(int eventID)
        {
            if (DiceMapFakeServer.Enabled)
            {
                DiceMapFakeServer.Query(eventID);
                return;
            }
            Debug.LogWarning($"[DiceMap] 查詢封包尚未接上（#4024），活動 {eventID} 無資料");
        }

        // service 確認: payload = EVENT_ID + request_id。擲 1 次 / roll_all 是程式行為。
        public static void Roll(int eventID, bool all)
        {
            // A retry of the same event and mode before any reply reuses the ID. For example,
            // Roll(5, false) twice sends the same ID, and the fake server replays its stored
            // result.
            if (string.IsNullOrEmpty(_pendingRequestID) || _pendingEventID != eventID || _pendingAll != all)
            {
                // The "N" format gives 32 hex digits with no hyphens.
                _pendingRequestID = Guid.NewGuid().ToString("N");
                _pendingEventID = eventID;
                _pendingAll = all;
            }

            if (DiceMapFakeServer.Enabled)
            {
                DiceMapFakeServer.Roll(eventID, all, _pendingRequestID);
                return;
            }
            Debug.LogWarning($"[DiceMap] 擲骰封包尚未接上（#4024），活動 {eventID}");
            // Going through ApplyRoll clears the pending ID and raises OnRolled. Ok is false, so
            // cached info stays as it was.
            Singleton<DiceMapCache>.Inst.ApplyRoll(new DiceMapRollReply
            {
                EventID = eventID,
                RequestID = _pendingRequestID,
                Error = "not connected"
            });
        }

        public static void OnRollReplied(string requestID)
        {
            // Replies that carry an older ID leave the current pending ID in place.
            if (requestID == _pendingRequestID)
                _pendingRequestID = null;
        }

        public static void ResetPending()
        {
            // After this, the next Roll always gets a fresh ID.
            _pendingRequestID = null;
        }
    }
}
