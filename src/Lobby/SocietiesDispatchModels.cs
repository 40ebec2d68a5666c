/*
 * Defines the serializable dispatch payloads (claim result, slot, direction, snapshot), the
 * character row used by the selection grid, and SocietiesDispatchDefine, which turns ids and
 * amounts into display text. Text lookups follow one fallback chain: a localization key chosen by
 * id, then server-supplied text where the type carries it, then a fixed name, then an empty
 * string. BuildOwnedCharacters joins the cached list of owned characters with the character table
 * to build the grid rows. LockCharacterID reads the snapshot's slot to find the member who is
 * currently tied up.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    [Serializable]
    public class SocietiesDispatchClaimResult
    {
        // 錯誤碼：0 為成功。
        public int e;
        public string ErrString = "";
        public string s = "";
        public int Direction;

        // 派遣的成員
        public long CharacterID;

        // 獲得的獎勵
        public List<SocietiesAwardInfo> Awards;

        // 資源類型與數量
        public int ResourceType;
        public long ResourceAmount;

        // 領取後的社團數值
        public long ClubFund;
        public long ClubExp;
        public long TrainValue;
        public long TrainBonus;

        // 領取後的 slot
        public SocietiesDispatchSlot Slot;
    }

    [Serializable]
    public class SocietiesDispatchSlot
    {
        // 派遣狀態（SocietiesDispatchState）。
        public int State;
        /// <summary>
        /// State is kept as a raw int for serialization; casting a value outside the enum does not
        /// fail but matches none of the Is* checks.
        /// </summary>
        public SocietiesDispatchState StateType => (SocietiesDispatchState)State;
        public bool IsIdle => StateType == SocietiesDispatchState.Idle;
        public bool IsRunning => StateType == SocietiesDispatchState.Running;
        public bool IsDone => StateType == SocietiesDispatchState.Done;

        public int Direction;
        public long CharacterID;
        public long StartTime;
        /// <summary>
        /// SocietiesDispatchTimer compares this against ServerNowMs, so it uses the same
        /// millisecond server clock; 0 or less means no end time, and the timer ignores such a
        /// slot.
        /// </summary>
        public long EndTime;
    }

    [Serializable]
    public class SocietiesDispatchDir
    {
        // 方向
        public int Direction;
        // 方向名稱
        public string DirectionText;
        // 預估資源類型、名稱與數量
        public int ResourceType;
        public string ResourceText;
        public long ResourceAmount;
        // 派遣時長（毫秒）
        public long DurationMs;
        public List<SocietiesAwardInfo> Awards;
        // 是否為推薦方向
        public bool Recommended;
    }

    [Serializable]
    public class SocietiesDispatchSnapshot
    {
        // 錯誤碼：0 為成功。
        public int e;
        public long WeekID;
        // 伺服器時間
        public long ServerNow;
        public SocietiesDispatchSlot Slot;
        public List<SocietiesDispatchDir> DirList;
        // 推薦方向（0＝未設定）
        public int RecommendDirection;
        // 是否可設定推薦方向
        public bool CanSetRecommend;
        // 社團數值
        public long ClubFund;
        public long ClubExp;
        public long TrainValue;
        public long TrainBonus;
        public long TrainNextValue;

        /// <summary>依方向取得方向資料；找不到時回傳 null。</summary>
        public SocietiesDispatchDir FindDir(int direction)
        {
            // Linear scan that returns the first match and skips null entries, so duplicate
            // directions resolve to the earliest entry.
            if (DirList == null)
            {
                return null;
            }
            for (int i = 0; i < DirList.Count; i++)
            {
                if (DirList[i] != null && DirList[i].Direction == direction)
                {
                    return DirList[i];
                }
            }
            return null;
        }
        public long TrainNextBonus;
        // 已領取次數
        public long ClaimedCount;
        public string ErrString = "";
        public string s = "";

        /// <summary>訓練值進度百分比 [0,1]；TrainMaxed 時為 1f。</summary>
        public float TrainRate => TrainNextValue <= 0
            ? 1f
            : UnityEngine.Mathf.Clamp((float)TrainValue / TrainNextValue, 0f, 1f);
        /// <summary>已達最高等級（無下一階門檻）。</summary>
        public bool TrainMaxed => TrainNextValue <= 0;
    }

    /// <summary>派遣選人格線的角色資料。
    /// 名字依 NameID 以 LocalizationMGR 查目前語系。</summary>
    public class SocietiesDispatchCharacter
    {
        // 角色編號
        public long CharacterID;
        // 等級
        public int Level;
        // 頭像用的 Skin ID
        public int SkinID;
        // 名稱的語系 key（CharacterClass.CHARACTERS_NAME_ID）
        public int NameID;
        // 是否已派遣
        public bool Dispatched;
        // 名稱：無 NameID 或查無語系文字時回傳 "#CharacterID"。
        public string Name
        {
            get
            {
                // Example: CharacterID 42 with NameID 0 shows #42; the same fallback applies when
                // the key has no localized text.
                if (NameID <= 0)
                {
                    return $"#{CharacterID}";
                }

                var name = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(NameID.ToString());
                return !string.IsNullOrEmpty(name) ? name : $"#{CharacterID}";
            }
        }
    }

    /// <summary>派遣相關的常數與顯示文字工具。</summary>
    public static class SocietiesDispatchDefine
    {
        // 方向卡數量。
        public const int DirectionCardCount = 3;

        // 方向：1 課後工讀／2 活動籌備／3 體能訓練；0＝未選。
        public const int DirectionPartTime = 1;
        public const int DirectionEvent = 2;
        public const int DirectionTraining = 3;
        public const int DirectionNone = 0;

        /// <summary>
        /// Unknown directions map to an empty key, which DirectionLocText treats as no text without
        /// calling the localization manager.
        /// </summary>
        private static string DirectionLocKey(int direction)
        {
            switch (direction)
            {
                case DirectionPartTime:
                    return "31301";
                case DirectionEvent:
                    return "31302";
                case DirectionTraining:
                    return "31303";
                default:
                    return string.Empty;
            }
        }

        public static string DirectionName(int direction)
        {
            switch (direction)
            {
                case DirectionPartTime:
                    return "課後工讀";
                case DirectionEvent:
                    return "活動籌備";
                case DirectionTraining:
                    return "體能訓練";
                default:
                    return string.Empty;
            }
        }

        private static string DirectionLocText(int direction)
        {
            var key = DirectionLocKey(direction);
            return string.IsNullOrEmpty(key)
                ? string.Empty
                : Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                    .GetLocalizedString(key);
        }

        /// <summary>方向的顯示名稱：優先用語系文字，沒有時用固定中文名稱。</summary>
        public static string DirectionDisplayName(int direction)
        {
            var t = DirectionLocText(direction);
            return string.IsNullOrEmpty(t) ? DirectionName(direction) : t;
        }

        /// <summary>方向名稱；dir 為 null 時回傳空字串。
        /// 優先用語系文字，其次 DirectionText，最後用固定中文名稱。</summary>
        public static string DirectionNameOf(SocietiesDispatchDir dir)
        {
            if (dir == null)
            {
                return string.Empty;
            }
            var t = DirectionLocText(dir.Direction);
            if (!string.IsNullOrEmpty(t))
            {
                return t;
            }
            return !string.IsNullOrEmpty(dir.DirectionText) ? dir.DirectionText : DirectionName(dir.Direction);
        }

        /// <summary>方向的資源文字：資源名稱 + " +" + 數量；無名稱時回傳空字串。</summary>
        public static string ResourceLabelOf(SocietiesDispatchDir dir)
        {
            if (dir == null)
            {
                return string.Empty;
            }
            // Name priority is the localized resource name, then the server's ResourceText, then
            // the fixed name; if all are empty, the whole label is empty even when an amount is
            // present.
            string name = ResourceLocText(dir.ResourceType);
            if (string.IsNullOrEmpty(name))
            {
                name = string.IsNullOrEmpty(dir.ResourceText) ? ResourceName(dir.ResourceType) : dir.ResourceText;
            }
            // N0 with the invariant culture adds comma group separators and no decimals; an amount
            // of 1260 gives the name followed by " +1,260".
            return string.IsNullOrEmpty(name) ? string.Empty : name + " +" + dir.ResourceAmount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 資源類型：1 社團經費／2 社團 EXP／3 訓練值。
        public static string ResourceName(int resourceType)
        {
            switch (resourceType)
            {
                case 1:
                    return "社團經費";
                case 2:
                    return "社團 EXP";
                case 3:
                    return "訓練值";
                default:
                    return string.Empty;
            }
        }

        private static string ResourceLocKey(int resourceType)
        {
            switch (resourceType)
            {
                case 1:
                    return "31307";
                case 2:
                    return "31308";
                case 3:
                    return "31309";
                default:
                    return string.Empty;
            }
        }

        private static string ResourceLocText(int resourceType)
        {
            var key = ResourceLocKey(resourceType);
            return string.IsNullOrEmpty(key)
                ? string.Empty
                : Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                    .GetLocalizedString(key);
        }

        /// <summary>資源的顯示名稱：優先用語系文字，沒有時用固定中文名稱。</summary>
        public static string ResourceDisplayName(int resourceType)
        {
            var t = ResourceLocText(resourceType);
            return string.IsNullOrEmpty(t) ? ResourceName(resourceType) : t;
        }

        /// <summary>資源文字：顯示名稱 + " +" + 數量；無名稱時回傳空字串。</summary>
        public static string ResourceLabel(int resourceType, long amount)
        {
            // Same result rules as ResourceLabelOf, but with no server-supplied name in the chain.
            var name = ResourceDisplayName(resourceType);
            return string.IsNullOrEmpty(name)
                ? string.Empty
                : name + " +" + amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 時長文字用的語系 key。
        private const string LocKeyHours = "31346";   // {0} 小時
        private const string LocKeyMinuteUnit = "120"; // 分鐘單位

        /// <summary>派遣時長文字：不足 1 小時顯示「n分」，否則顯示「n 小時」，有餘分時再接「 m分」。</summary>
        public static string DurationLabel(long durationMs)
        {
            if (durationMs <= 0)
            {
                return string.Empty;
            }
            // Integer division drops partial minutes, so any positive duration under one minute
            // shows as 0 minutes.
            long totalMinutes = durationMs / 60000;
            if (totalMinutes < 60)
            {
                return MinutesLabel(totalMinutes);
            }
            // Example: 5,400,000 ms is 90 minutes, which gives 1 hour and 30 minutes, so the label
            // is the hour text, a space, and the minute text; 7,200,000 ms leaves no remainder and
            // shows the hour text alone.
            long hours = totalMinutes / 60;
            long minutes = totalMinutes % 60;
            string hourText = HoursLabel(hours);
            return minutes == 0 ? hourText : hourText + " " + MinutesLabel(minutes);
        }

        // n 小時：語系 key 31346，查無時用固定中文
        private static string HoursLabel(long hours)
        {
            // hours is passed as the format argument of the localized template; an empty result
            // falls back to the fixed hour text.
            string fmt = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                .GetLocalizedStringFormat(LocKeyHours, hours);
            return string.IsNullOrEmpty(fmt) ? $"{hours} 小時" : fmt;
        }

        // n 分：分鐘數 + 語系單位，查無時用「分」
        private static string MinutesLabel(long minutes)
        {
            string unit = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                .GetLocalizedString(LocKeyMinuteUnit);
            // The unit is appended with no space, for example 30 followed directly by the unit.
            return $"{minutes}{(string.IsNullOrEmpty(unit) ? "分" : unit)}";
        }

        /// <summary>倒數文字，交由 SocietiesTimeText.FormatCountdown 格式化。</summary>
        public static string FormatCountdown(long remainMs)
        {
            return SocietiesTimeText.FormatCountdown(remainMs);
        }

        /// <summary>百分比加成文字：+X%。</summary>
        public static string PercentLabel(long percent)
        {
            // Example: 15 becomes +15%.
            return "+" + percent + "%";
        }

        /// <summary>派遣中或可領取時被鎖定的成員 CharacterID；否則為 0。</summary>
        public static long LockCharacterID(SocietiesDispatchSnapshot snapshot)
        {
            var slot = snapshot?.Slot;
            // Both Running and Done lock the member; an Idle slot, a null snapshot or a null slot
            // returns 0.
            return slot != null && (slot.IsRunning || slot.IsDone) ? slot.CharacterID : 0;
        }

        public static List<SocietiesDispatchCharacter> BuildOwnedCharacters(long dispatchedID)
        {
            var result = new List<SocietiesDispatchCharacter>();
            // A missing cache, character list or character table yields an empty list, never null.
            var infos = Utility.Singleton.Singleton<Utility.CacheData>.Inst?.CharacterListInfo?.Characters;
            if (infos == null || Utility.Singleton.Singleton<Utility.CharacterTable>.Inst == null)
            {
                return result;
            }

            for (int i = 0; i < infos.Count; i++)
            {
                var info = infos[i];
                if (info == null)
                {
                    continue;
                }
                // Null entries and owned characters with no table row are skipped, so the result
                // can be shorter than the owned list.
                var data = Utility.Singleton.Singleton<Utility.CharacterTable>.Inst.FindDataByID(info.CharacterID);
                if (data == null)
                {
                    continue;
                }
                // SkinID takes the first listed skin, or 0 when there is none, which makes the
                // card hide its icon; Dispatched is true only for a positive dispatchedID that
                // matches, so passing 0 marks nobody.
                result.Add(new SocietiesDispatchCharacter
                {
                    CharacterID = info.CharacterID,
                    Level = info.Level,
                    NameID = data.CHARACTERS_NAME_ID,
                    SkinID = data.CHARACTERS_SKINS != null && data.CHARACTERS_SKINS.Count > 0 ? data.CHARACTERS_SKINS[0] : 0,
                    Dispatched = dispatchedID > 0 && info.CharacterID == dispatchedID
                });
            }
            return result;
        }
    }
}
