/*
 * Holds the academy title data types, a title catalog built from the item table and collection
 * lists, and the packet service that requests the title list and equips a title. QueryList and
 * Equip each keep one pending callback and tag their request with an increasing sequence number.
 * OnCollectList and OnTitleSet accept only a response whose s matches the latest tag, then clear
 * the slot and call back once. A reconnect, a failed send or a newer request answers an
 * outstanding callback with e = -1. The service also caches the equipped title ID, which every
 * reply carries.
 */
using System;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using Newtonsoft.Json.Linq;

namespace Lobby
{
    #region DATA
    /// <summary>單一稱號項目。IsOwned 來自 TitleID 收藏清單結果。</summary>
    [System.Serializable]
    public class AcademyTitleEntry
    {
        public int TitleID;
        public bool IsOwned;
    }

    /// <summary>稱號清單結果：全稱號表＋目前配戴。EquippedTitleID=0 等於無。</summary>
    [System.Serializable]
    public class AcademyTitleListReply
    {
        public int e;
        public string ErrString = "";
        public int EquippedTitleID;
        public System.Collections.Generic.List<AcademyTitleEntry> Titles = new System.Collections.Generic.List<AcademyTitleEntry>();

        public bool IsSuccess => e == 0 && string.IsNullOrEmpty(ErrString);
    }

    /// <summary>title|set 結果：成功後回報本次配戴結果。</summary>
    [System.Serializable]
    public class AcademyTitleEquipReply
    {
        public int e;
        public string ErrString = "";
        public int EquippedTitleID;

        public bool IsSuccess => e == 0 && string.IsNullOrEmpty(ErrString);
    }
    #endregion

    #region 稱號可見性開關
    /// <summary>學院稱號功能開關與入口。</summary>
    public static class AcademyTitle
    {
        /// <summary>
        /// The service is created once, when the class is first used, and its constructor
        /// subscribes it to reconnect events. Packet is null if Service is replaced by another
        /// implementation, and the packet handlers then do nothing.
        /// </summary>
        public static IAcademyTitleService Service { get; set; } = new AcademyTitlePacketService();
        public static AcademyTitlePacketService Packet => Service as AcademyTitlePacketService;

        public const int None = 0;

        /// <summary>稱號功能目前關閉。</summary>
        public static bool Enabled => false;

        /// <summary>稱號 ID → 顯示名稱：ItemClass.MESSAGE_ID 本地化 → ITEM_NAME。</summary>
        public static string DisplayName(int titleId)
        {
            // None (0) returns an empty string without an item table lookup.
            if (titleId == None) return string.Empty;
            return AcademyTitleCatalog.DisplayName(titleId);
        }
    }
    #endregion

    #region Catalog
    /// <summary>稱號目錄：從物品表與收藏清單查詢稱號資料。</summary>
    public static class AcademyTitleCatalog
    {
        /// <summary>物品表中稱號類物品的 TargetID 集合；略過 ≤0 與重複的 ID。</summary>
        public static System.Collections.Generic.List<int> AllIds()
        {
            var ids = new System.Collections.Generic.List<int>();
            var items = Singleton<ItemTable>.Inst.FindItemsByPrizeType("TitleID");
            foreach (var item in items)
            {
                // Entries whose TARGET_ID is not an integer are skipped; the result keeps item
                // table order.
                if (!int.TryParse(item.TARGET_ID, out int id)) continue;
                if (id <= 0 || ids.Contains(id)) continue;
                ids.Add(id);
            }
            return ids;
        }

        /// <summary>顯示名稱。本地化字串為空時改用 ITEM_NAME；查不到物品回空字串。</summary>
        public static string DisplayName(int titleId)
        {
            ItemClass item = Singleton<ItemTable>.Inst.FindDataByType("TitleID", titleId.ToString());
            if (item == null)
            {
                Debug.LogWarning($"[AcademyTitle] 物品表查無稱號 TitleID={titleId}");
                return string.Empty;
            }
            // A blank MESSAGE_ID skips localization, and an empty localized string falls back to
            // ITEM_NAME, so a missing translation shows the raw item name.
            string msg = string.IsNullOrEmpty(item.MESSAGE_ID) ? null : LocalizationMGR.Inst.GetLocalizedString(item.MESSAGE_ID);
            if (!string.IsNullOrEmpty(msg)) return msg;
            return item.ITEM_NAME ?? string.Empty;
        }

        /// <summary>從收藏清單萃取擁有的稱號 ID 集合。非稱號類型與 Amount=0 略過。</summary>
        public static System.Collections.Generic.HashSet<int> OwnedIds(System.Collections.Generic.List<CollectInfo> list)
        {
            var result = new System.Collections.Generic.HashSet<int>();
            if (list == null) return result;
            foreach (var info in list)
            {
                // Null entries and non-numeric TargetID values are also skipped.
                if (info == null || info.PrizeType != "TitleID" || info.Amount <= 0) continue;
                if (int.TryParse(info.TargetID, out int id)) result.Add(id);
            }
            return result;
        }
    }
    #endregion

    #region Packet Service
    /// <summary>稱號清單與配戴的封包服務。</summary>
    public class AcademyTitlePacketService : IAcademyTitleService, IEventListener<BaseService.BaseServiceEvent>
    {
        /// <summary>
        /// This error code goes to callbacks dropped without a server answer (replaced, reconnect,
        /// failed send) and to set replies whose IsOK is false.
        /// </summary>
        private const int ReplyErrorLost = -1;
        private const string SourceList = "academyTitle|list#";
        private const string SourceEquip = "academyTitle|set#";

        private Action<AcademyTitleListReply> _pendingList;
        private Action<AcademyTitleEquipReply> _pendingEquip;
        private int _listSeq;
        private int _equipSeq;
        private int _equippedTitleId;

        public int EquippedTitleId => _equippedTitleId;

        public AcademyTitlePacketService()
        {
            EventMGR.Subscribe(this);
        }

        public void OnEventTrigger(BaseService.BaseServiceEvent e)
        {
            // 重連時 pending 等不到回包，這裡清空並以錯誤回覆呼叫端。
            if (e.Type != BaseService.BaseServiceEventType.RoomReconnect) return;

            // Both slots are cleared before invoking, so a callback that starts a new request is
            // not wiped by this handler.
            var onList = _pendingList; var onEquip = _pendingEquip;
            _pendingList = null; _pendingEquip = null;
            onList?.Invoke(new AcademyTitleListReply { e = ReplyErrorLost, EquippedTitleID = _equippedTitleId });
            onEquip?.Invoke(new AcademyTitleEquipReply { e = ReplyErrorLost, EquippedTitleID = _equippedTitleId });
        }

        public void QueryList(Action<AcademyTitleListReply> onReply)
        {
            // 同時只允許一筆請求：舊回調立刻得到錯誤回覆。
            Action<AcademyTitleListReply> old = _pendingList;
            _pendingList = onReply;
            old?.Invoke(new AcademyTitleListReply { e = ReplyErrorLost, EquippedTitleID = _equippedTitleId });
            _listSeq++;
            // The tag is e.g. academyTitle|list#3 for the third request, and the response must
            // echo it in s. On a true return the answer is left to OnCollectList; on false it is
            // answered with an error below.
            if (ClientSend.Inst.GetCollectList(new System.Collections.Generic.List<string> { "TitleID" }, $"{SourceList}{_listSeq}")) return;

            // Fails onReply only if it is still the pending callback, so a callback already
            // answered or replaced is not called twice.
            if (!ReferenceEquals(_pendingList, onReply)) return;
            _pendingList = null;
            onReply?.Invoke(new AcademyTitleListReply { e = ReplyErrorLost, EquippedTitleID = _equippedTitleId });
        }

        public void Equip(int titleId, Action<AcademyTitleEquipReply> onReply)
        {
            // 同 QueryList：新請求接手 pending、舊回調得錯誤。
            Action<AcademyTitleEquipReply> old = _pendingEquip;
            _pendingEquip = onReply;
            old?.Invoke(new AcademyTitleEquipReply { e = ReplyErrorLost, EquippedTitleID = _equippedTitleId });
            _equipSeq++;
            // Uses the same tagging as QueryList with academyTitle|set#N, answered in OnTitleSet.
            if (ClientSend.Inst.SetTitle(titleId, $"{SourceEquip}{_equipSeq}")) return;

            if (!ReferenceEquals(_pendingEquip, onReply)) return;
            _pendingEquip = null;
            onReply?.Invoke(new AcademyTitleEquipReply { e = ReplyErrorLost, EquippedTitleID = _equippedTitleId });
        }

        public void OnSelfEquipped(int titleId)
        {
            // Negative IDs are clamped to 0 (None), e.g. -1 becomes 0.
            _equippedTitleId = Mathf.Max(0, titleId);
        }

        public void Reset()
        {
            // Pending callbacks are dropped without being called. Bumping both sequence numbers
            // makes any response still in flight fail the tag check.
            _pendingList = null;
            _pendingEquip = null;
            _listSeq++;
            _equipSeq++;
            _equippedTitleId = 0;
        }

        /// <summary>收藏清單回包：組出全稱號表與擁有狀態。</summary>
        public void OnCollectList(CollectListInfo info)
        {
            // 只接受最新序號的回包，舊回包丟棄。
            Action<AcademyTitleListReply> callback = _pendingList;
            // A stale tag, e.g. #2 after #3 was sent, is ignored and the pending callback keeps
            // waiting.
            if (callback == null || info == null || info.s != $"{SourceList}{_listSeq}") return;
            _pendingList = null;
            var reply = new AcademyTitleListReply
            {
                e = info.e, ErrString = info.ErrString ?? string.Empty, EquippedTitleID = _equippedTitleId
            };
            if (reply.IsSuccess)
            {
                // Every catalog title is listed and marked owned if the collection list holds it;
                // on failure Titles stays empty.
                System.Collections.Generic.HashSet<int> owned = AcademyTitleCatalog.OwnedIds(info.List);
                foreach (int id in AcademyTitleCatalog.AllIds())
                    reply.Titles.Add(new AcademyTitleEntry { TitleID = id, IsOwned = owned.Contains(id) });
            }
            callback(reply);
        }

        public void OnTitleSet(TitleSetInfo info)
        {
            // Unlike OnCollectList, a matching response is handled even when no callback is
            // pending, so the cached equipped ID still updates.
            if (info == null || info.s != $"{SourceEquip}{_equipSeq}") return;

            var reply = new AcademyTitleEquipReply
            {
                e = info.e, ErrString = info.ErrString, EquippedTitleID = _equippedTitleId
            };
            if (reply.IsSuccess && info.IsOK)
            {
                // Only an error-free reply with IsOK changes the cached title; otherwise the reply
                // keeps the previous equipped ID.
                _equippedTitleId = Mathf.Max(0, info.TitleID);
                reply.EquippedTitleID = _equippedTitleId;
            }
            else if (reply.IsSuccess)
                // 無錯誤碼但伺服端回報未成功：給呼叫端 != 0 的錯誤碼，讓 UI 走失敗分支。
                reply.e = ReplyErrorLost;

            var callback = _pendingEquip;
            _pendingEquip = null;
            callback?.Invoke(reply);
        }
    }

    /// <summary>title|set 回包：s（request id）服務端原樣回傳；TitleID=0＝無稱號。</summary>
    [System.Serializable]
    public class TitleSetInfo
    {
        public int e;
        public string s;           // request id，判別這次設定的來源
        public int TitleID;        // 套用後的稱號（0=無）
        public bool IsOK;
        public string ErrString = "";
    }

    /// <summary>title|set 回包處理。</summary>
    public class TitleSetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var packet = JsonUtility.FromJson<TitleSetInfo>(data.ToString());
            if (packet.e != 0 || !string.IsNullOrEmpty(packet.ErrString))
                Debug.LogError($"[AcademyTitle] title|set error e={packet.e} ErrString={packet.ErrString}");
            // Errors are logged but still forwarded, so the pending equip callback receives the
            // failure.
            AcademyTitle.Packet?.OnTitleSet(packet);
        }
    }
    #endregion
}
