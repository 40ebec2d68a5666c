using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    // 格子內容。CELL_PARAM 與 CELL_ICON 的語意依格子型別而定:
    //   FORWARD: PARAM=前進格數        BACK: PARAM=後退格數
    //   WARP:    PARAM=目的格, ICON="WHIRL" 為漩渦樣式, 其餘 ICON 為格占物圖示
    //   COIN:    PARAM=金幣數          CHEST: PARAM=寶箱ID (對應活動獎勵表)
    [Serializable]
    public class DiceMapCell
    {
        public int CELL_NO;
        public string CELL_TYPE;
        public int CELL_PARAM;
        public string CELL_ICON;   // 格占物/漩渦圖示; 可能缺,以空字串為預設

        public DiceMapCellType Type => DiceMapDefine.CellTypeOf(CELL_TYPE);
        /// <summary>
        /// A cell counts as a whirl only when it is a Warp cell and its icon is the whirl constant;
        /// a Warp cell with any other icon is a plain warp.
        /// </summary>
        public bool IsWhirl => Type == DiceMapCellType.Warp && CELL_ICON == DiceMapDefine.IconWhirl;
    }

    // 一次拋擲的移動步驟: 角色實際落腳的每一格。一格一跳,前進/後退/傳送都展開。
    // 這是 Server 算好的結果,Client 只照著播,不自己推進位置。
    [Serializable]
    public class DiceMapStep
    {
        public int Cell;        // 落腳格編號
        public string Move;     // WALK / BACK / WARP (本次的移動方式, 也決定音效)
        public DiceMapMove MoveType => DiceMapDefine.MoveOf(Move);

        // 觸發這段移動的格子 (只有該段的第一步有值, 其餘 -1)。
        public int TriggerCell = -1;
    }

    // 抽中的寶物 (來自寶箱項目)。
    [Serializable]
    public class DiceMapReward
    {
        public string ItemName;
        public int Quantity;
    }

    // 一次完整行動: 骰子點數 -> 沿路步驟 -> 結算。Reroll 連鎖時一顆骰子會產生多個 DiceMapRoll。
    [Serializable]
    public class DiceMapRoll
    {
        public int Point;                  // 骰子點數
        public bool Free;                   // true=再擲一次格給的免費骰 (不扣骰子)
        public int From;                    // 行動開始前站在哪一格
        public int Cell;                    // 步驟播完後停下來的格子 (最終落點)
        public int Laps;                    // 其中連跨過幾次起點
        public bool Extra;                  // true=本段停在「再擲一次」格,Client 要接下一段

        // 服務器 JSON 物件數組字段可能為 null。
        public void Normalize()
        {
            // Replaces null lists so callers can loop over Steps and Rewards without null checks.
            if (Steps == null) Steps = new List<DiceMapStep>();
            if (Rewards == null) Rewards = new List<DiceMapReward>();
        }

        public List<DiceMapStep> Steps = new List<DiceMapStep>();
        public List<DiceMapReward> Rewards = new List<DiceMapReward>();
    }

    // 活動內當下的狀態。
    [Serializable]
    public class DiceMapInfo
    {
        public int EventID;         // season_event.EVENT_ID
        public int Position;        // 目前站在哪一格
        public int Laps;            // 總共繞了幾圈
        public int TodayBattleDice;
        public int DiceCount;       // 擲骰子用盡時不可行動
        public bool PackBoughtToday;

        // 今日戰鬥取得的骰子是否已達上限。
        public bool IsTodayFull => TodayBattleDice >= DiceMapDefine.DailyBattleLimit;

        // 依 CELL_NO 查格子。回傳 null 表格子遺漏或索引超界; 呼叫端必須處理。
        public DiceMapCell CellAt(int cellNo)
        {
            // Looks up by list position, not by CELL_NO. This matches the cell number only after
            // Normalize has sorted Cells and the numbers run from 0 to Count-1 with no gaps.
            // Negative or too-large numbers give null.
            return cellNo >= 0 && cellNo < Cells.Count ? Cells[cellNo] : null;
        }

        public void Normalize()
        {
            if (Cells == null) Cells = new List<DiceMapCell>();
            // Sorting makes the list index equal CELL_NO for CellAt. A gap or a duplicate number
            // shifts every later cell by one.
            Cells.Sort((a, b) => a.CELL_NO.CompareTo(b.CELL_NO));
        }

        public List<DiceMapCell> Cells = new List<DiceMapCell>();
    }

    // 擲骰結果。
    //
    // Info 只在 Error 為空時是 Server 的權威值。失敗時不含 Info,
    // Client 保留上一份并解除 waiting。
    [Serializable]
    public class DiceMapRollReply
    {
        public int EventID;
        public string RequestID;    // 對應 Client 送出去的請求,用來判斷新舊

        // 這次拋擲鏈。落在「再擲一次」格上時會接上免費骰的段落。
        public List<DiceMapRoll> Rolls = new List<DiceMapRoll>();

        // 行動結束後的最新狀態, Client 據此重繪骰子數與位置。
        // Error 非空時沒有這個欄位, 表示本次沒有發生移動。
        public DiceMapInfo Info;

        public string Error;        // 失敗原因; 為空才算成功
        /// <summary>
        /// Both conditions are needed. A reply with no Error but no Info still counts as a failure.
        /// </summary>
        public bool Ok => string.IsNullOrEmpty(Error) && Info != null;

        // 服務器 Rolls 空鏈時可能為 null。
        public void Normalize()
        {
            if (Rolls == null) Rolls = new List<DiceMapRoll>();
            foreach (var r in Rolls) r.Normalize();
            // Info is absent on failed replies, so it may be null here.
            Info?.Normalize();
        }
    }

    // 戰鬥等結算時骰子的增加結果。
    [Serializable]
    public class DiceMapResult
    {
        public int EventID;
        public int Added;       // 本次實際增加數
        public int TodayLimit;  // 日上限
        public int TodayCount = -1;
        public int After = -1;
        // 字串以 DiceMapDefine 常數為準,不要硬編「GAINED」字面值。
        public string Reason;
        public DiceMapSettleReason ReasonState => DiceMapDefine.SettleReasonOf(Reason);

        /// <summary>
        /// A TodayLimit of 0 or below falls back to the default. For example, TodayLimit 0 gives 5.
        /// </summary>
        public int Limit => TodayLimit > 0 ? TodayLimit : DiceMapDefine.DailyBattleLimit;
        /// <summary>
        /// TodayCount defaults to -1 to mean "not sent", because 0 is a real count.
        /// </summary>
        public bool HasTodayCount => TodayCount >= 0;
    }

    // Client 會話期快取。不是權威資料。
    //
    // 為什麼不純靠封包: 活動 UI 可能在同一場活動內關掉再開。快取讓開啟時立即套用舊值,再用查詢封包差異更新。
    public class DiceMapCache : Singleton<DiceMapCache>
    {
        readonly Dictionary<int, DiceMapInfo> _info = new Dictionary<int, DiceMapInfo>();

        public event Action<DiceMapInfo> OnChanged;
        public event Action<DiceMapRollReply> OnRolled;

        public DiceMapInfo Get(int eventID)
        {
            return _info.TryGetValue(eventID, out var v) ? v : null;
        }

        public void Set(DiceMapInfo info)
        {
            // Null info and EventIDs of 0 or below are dropped. Normalize runs before storing so
            // CellAt sees sorted cells.
            if (info == null || info.EventID <= 0) return;
            info.Normalize();
            _info[info.EventID] = info;
            OnChanged?.Invoke(info);
        }

        // 播放動畫是 UI 的事,這裡只更新資料。service 失敗不異動快取。
        public void ApplyRoll(DiceMapRollReply reply)
        {
            if (reply == null) return;
            reply.Normalize();
            // Any reply carrying the pending ID clears it, whether it succeeded or failed, so the
            // next Roll call creates a new ID.
            DiceMapNet.OnRollReplied(reply.RequestID);
            // Only a successful reply replaces the cached state, and OnChanged is not raised here.
            // OnRolled fires for failures too.
            if (reply.Ok) _info[reply.Info.EventID] = reply.Info;
            OnRolled?.Invoke(reply);
        }

        public void ApplySettlement(DiceMapResult result)
        {
            if (result == null || result.EventID <= 0) return;
            var info = Get(result.EventID);
            // A settlement for an event that is not cached yet is ignored.
            if (info == null) return;
            if (result.HasTodayCount) info.TodayBattleDice = result.TodayCount;
            // After wins over Added. After 12 sets the count to 12. With After -1 and Added 2, a
            // count of 7 becomes 9.
            if (result.After >= 0) info.DiceCount = result.After;
            else if (result.Added > 0) info.DiceCount += result.Added;
            OnChanged?.Invoke(info);
        }

        public void Clear()
        {
            _info.Clear();
        }
    }
}
