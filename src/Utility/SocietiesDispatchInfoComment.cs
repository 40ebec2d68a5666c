/*
 * Handles the dispatch snapshot reply. On error it fires DispatchInfoFailed. Otherwise it fills a
 * null Slot or DirList and re-reads direction, resource and state from the raw JObject, because
 * these can come as numbers, numeric strings or names. It then caches the snapshot, restarts the
 * dispatch timer, refreshes the red dot and fires SetDispatchInfo. NormalizeSlot, NormalizeClaim
 * and ReadDirection are reused by the claim, start and recommend handlers. A name is matched
 * against SocietiesDispatchDefine names for ids 1 to 3, ignoring spaces. When nothing can be read,
 * the parsed value is kept, except for slot State.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesDispatchInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesDispatchSnapshot>(data.ToString());
            if (info == null) return;

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s))
            {
                // modal 彈過了，通知頁面更新
                SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.DispatchInfoFailed);
                return;
            }

            // Replaced with empties so ApplyLooseFields, the cache and listeners never get a null
            // slot or list.
            if (info.Slot == null) info.Slot = new SocietiesDispatchSlot();
            if (info.DirList == null) info.DirList = new List<SocietiesDispatchDir>();

            // 逐欄容錯：回應可能帶方向 / 資源的中文字串，
            // 兩種表示都認，並把 DirList 順便標好哪個是 Recommended。
            ApplyLooseFields(info, data);

            SocietiesCache.SetDispatch(info);
            SocietiesDispatchTimer.Restart();
            SocietiesRoom.RefreshLobbyRedDot();
            SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.SetDispatchInfo, snapshot: info);
        }

        private static void ApplyLooseFields(SocietiesDispatchSnapshot info, JObject data)
        {
            if (info == null || data == null) return;

            info.RecommendDirection = ReadDirection(data["RecommendDirection"], info.RecommendDirection);
            NormalizeSlot(data["Slot"] as JObject, info.Slot);

            // Raw items and parsed entries are paired by index, and only the shorter length is
            // handled: 3 raw items and 2 parsed entries update the first 2. Without a raw DirList
            // array, the Recommended pass below is skipped as well.
            if (!(data["DirList"] is JArray dirs) || info.DirList == null) return;
            var pairCount = Mathf.Min(dirs.Count, info.DirList.Count);
            for (var i = 0; i < pairCount; i++)
            {
                var d = info.DirList[i];
                if (d == null) continue;
                if (!(dirs[i] is JObject jo)) continue;
                // Uses ReadInt, not ReadDirection, so a direction name falls back to the 1-based
                // position (index 0 gives 1). The name itself is kept in DirectionText.
                d.Direction = ReadInt(jo["Direction"], i + 1);
                d.DirectionText = ReadText(jo["Direction"]);
                d.ResourceType = ReadResourceType(jo["ResourceType"], d.ResourceType);
                d.ResourceText = ReadText(jo["ResourceType"]);
            }
            // Runs after the directions are rewritten, so the first Recommended entry overrides
            // the RecommendDirection read above.
            ApplyRecommendedFlag(info);
        }

        private static void ApplyRecommendedFlag(SocietiesDispatchSnapshot info)
        {
            // The first entry flagged Recommended wins; if none is flagged, RecommendDirection
            // stays as read.
            if (info?.DirList == null) return;
            foreach (var d in info.DirList)
                if (d != null && d.Recommended) { info.RecommendDirection = d.Direction; return; }
        }

        private static int ReadInt(JToken token, int fallback)
        {
            // Integer tokens are returned directly and strings go through int.TryParse ("2" gives
            // 2). Floats, booleans, null tokens and non-numeric strings give the fallback.
            if (token == null) return fallback;
            if (token.Type == JTokenType.Integer) return token.Value<int>();
            if (token.Type != JTokenType.String) return fallback;
            return int.TryParse(token.Value<string>(), out var n) ? n : fallback;
        }

        // ClaimReply 的方向／資源也可能回中文字串，兩者都正規化成數字
        public static void NormalizeClaim(JObject data, SocietiesDispatchClaimResult claim)
        {
            // Either argument null leaves the claim untouched.
            if (data == null || claim == null) return;
            claim.Direction = ReadDirection(data["Direction"], claim.Direction);
            claim.ResourceType = ReadResourceType(data["ResourceType"], claim.ResourceType);
        }

        // 名稱對不到就沿用原值
        private static int ReadResourceType(JToken token, int fallback)
        {
            // int.MinValue marks "not a number", so a real value of int.MinValue would also be
            // treated as unreadable.
            var n = ReadInt(token, int.MinValue);
            if (n != int.MinValue) return n;
            var s = ReadText(token);
            if (string.IsNullOrEmpty(s)) return fallback;
            // Tries ids 1 to 3 in order and returns the first name that matches.
            for (var i = 1; i <= 3; i++)
                if (NameMatches(SocietiesDispatchDefine.ResourceName(i), s)) return i;
            return fallback;
        }

        // 雙向吃掉差異：表裡留空白的名稱，回應若是沒空白的仍要能對
        private static bool NameMatches(string table, string incoming)
        {
            // Spaces are stripped on both sides, then equality or containment either way counts.
            // For example, table "Gold Mine" and incoming "GoldMine" match, and so does incoming
            // "Gold". An empty name on either side never matches.
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(incoming)) return false;
            var a = table.Replace(" ", string.Empty);
            var b = incoming.Replace(" ", string.Empty);
            return a == b || a.Contains(b) || b.Contains(a);
        }

        public static void NormalizeSlot(JObject slotJson, SocietiesDispatchSlot slot)
        {
            if (slotJson == null || slot == null) return;
            // Direction keeps its parsed value when unreadable, but State is always overwritten by
            // ReadState.
            slot.Direction = ReadDirection(slotJson["Direction"], slot.Direction);
            slot.State = ReadState(slotJson["State"], slot);
        }

        internal static int ReadDirection(JToken token, int fallback)
        {
            var n = ReadInt(token, int.MinValue);
            if (n != int.MinValue) return n;
            var s = ReadText(token);
            if (string.IsNullOrEmpty(s)) return fallback;
            for (var i = 1; i <= 3; i++) if (NameMatches(SocietiesDispatchDefine.DirectionName(i), s)) return i;
            return fallback;
        }

        // 數字 1/2/3 直接用；字串收緊成三個已知值，沒對到就退回時間推判斷並警告。
        private static int ReadState(JToken token, SocietiesDispatchSlot slot)
        {
            // Numbers are used as they are, with no range check. The listed strings map to 1 or 2.
            // A missing, empty or non-string token gives 0, not the previous State.
            var n = ReadInt(token, int.MinValue);
            if (n != int.MinValue) return n;
            var s = token != null && token.Type == JTokenType.String ? token.Value<string>() : null;
            if (string.IsNullOrEmpty(s)) return 0;
            if (s == "進行中") return 1;
            if (s == "可領取" || s == "已完成" || s == "待領取") return 2;
            // For an unknown string, 0 is returned unless both EndTime and CharacterID are set. If
            // both are set, 1 is returned while current UTC milliseconds are below EndTime, and 2
            // afterwards.
            if (slot.EndTime <= 0 || slot.CharacterID <= 0) return 0;
            Debug.LogWarning("[SocietiesDispatch] Slot.State 出現沒對照過的字串「" + s + "」，先用 EndTime 推狀態；請把它補進 ReadState 的對照。");
            return System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < slot.EndTime
                ? 1
                : 2;
        }

        // 數字不當成名稱（避免 "1" 整個毀掉正確的方向）
        private static string ReadText(JToken token)
        {
            // Returns null for non-strings, empty strings and integer-like strings such as "1", so
            // only names reach the name matching.
            if (token == null || token.Type != JTokenType.String) return null;
            var s = token.Value<string>();
            return string.IsNullOrEmpty(s) || int.TryParse(s, out _) ? null : s;
        }
    }
}
