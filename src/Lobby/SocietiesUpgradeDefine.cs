/*
 * Builds a SocietiesUpgradeSnapshot from the club-setting or plan-upgrade table and the club's
 * level, fund and current upgrade index. The snapshot holds one row per upgrade step, plus the
 * text, cost and confirmation for a single submit button. BuildSlot and BuildPlan each fetch their
 * table singleton and return a NotReady snapshot when it is absent or has no steps. Otherwise they
 * pass every step through Classify and finish with FillButton. Classify marks steps before the
 * current index Unlocked, the step at it Ready or Blocked, and later steps Locked. A Blocked step
 * leaves its tip key in BlockedLocKey, which FillButton reads to pick the button state, so every
 * Classify call must come first.
 */
using System.Globalization;

namespace Lobby
{
    /// <summary>
    /// 建國計畫升級視窗的狀態與文案組裝。
    /// 全程純資料、無 UI 依賴。名詞與 CS_ClubSetting / CS_ClubPlanUpLv 表一致：
    /// 掛單欄位擴充 = 「擴充掛單欄位」；建國計畫等級 = 「社團計畫」。
    /// </summary>
    public static class SocietiesUpgradeDefine
    {
        /// <summary>
        /// Message IDs looked up through Localized; each use also carries the fallback text
        /// returned when the lookup finds nothing.
        /// </summary>
        private const string IdUnlocked = "31708";
        private const string IdPlanUpTo = "31709";
        private const string IdSlotCount = "31710";
        private const string IdFromStart = "31711";
        private const string IdNeedLvCost = "31712";
        private const string IdSlotUpTo = "31713";
        private const string IdSlotMaxed = "31714";
        private const string IdSlotConfirm = "31715";
        private const string IdSlotDone = "31716";
        private const string IdHint = "31717";
        private const string IdSlotTitle = "31718";
        private const string IdNotReady = "31719";
        private const string IdPlanLevel = "31025";
        private const string IdFund = "31307";
        private const string IdPlanNeedLv = "31413";
        private const string IdPlanTitle = "31417";
        private const string IdPlanConfirm = "31420";
        private const string IdPlanDone = "31421";
        private const string IdPlanMaxed = "31422";
        private const string IdLackFund = "31424";
        private const string IdPlanLackLv = "31423";
        private const string IdSlotLackLv = "705";

        /// <summary>
        /// Two-character slash-n sequence that Localized turns into a real newline in every string
        /// found by ID.
        /// </summary>
        private const string NewLineTypo = "/n";

        /// <summary>升級後立即生效的提示語（全員共用）。</summary>
        public static string HintText => Localized(IdHint, "升級後全體社員立即生效；離開社團不會帶走建設成果。");

        /// <summary>掛單欄位視窗標題。</summary>
        public static string SlotWindowTitle => Localized(IdSlotTitle, "擴充掛單欄位");

        /// <summary>社團計畫視窗標題。</summary>
        public static string PlanWindowTitle => Localized(IdPlanTitle, "升級計畫");

        /// <summary>資料尚未就緒時按鈕顯示的文字。</summary>
        public static string NotReadyText => Localized(IdNotReady, "資料載入中，請稍後再試");

        /// <summary>依目前掛單欄位與經費組出掛單欄位視窗內容。</summary>
        public static SocietiesUpgradeSnapshot BuildSlot(long slots, long slotLevel, int clubLevel, long fund)
        {
            var snap = new SocietiesUpgradeSnapshot();
            var table = Utility.Singleton.Singleton<Utility.ClubSettingTable>.Inst;
            int maxLevel = table?.ExchangeSlotMaxLevel ?? 0;
            // A missing table or a max level of zero or less gives a snapshot with no rows and the
            // NotReady button.
            if (table == null || maxLevel <= 0)
            {
                snap.Button = SocietiesUpgradeButton.NotReady;
                snap.ButtonText = NotReadyText;
                return snap;
            }

            int defaultSlots = table.ExchangeSlotsDefault;
            // slotLevel is used as the index of the step to upgrade now; e.g. slotLevel 1 with max
            // level 3 makes step 0 Unlocked, step 1 Ready or Blocked and step 2 Locked.
            int next = (int)slotLevel;
            // Row 0 stands for the default slot count and is Unlocked whatever slotLevel is, so
            // table steps start at Index 1.
            snap.Rows.Add(new SocietiesUpgradeRow
            {
                Index = 0,
                Title = string.Format(Localized(IdSlotCount, "{0} 格"), defaultSlots),
                Desc = Localized(IdFromStart, "建團即有"),
                Value = defaultSlots,
                State = SocietiesUpgradeState.Unlocked,
                Chip = Localized(IdUnlocked, "已解鎖"),
            });

            for (int i = 0; i < maxLevel; i++)
            {
                int needLevel = table.GetExchangeSlotUpNeedClubLevel(i);
                int cost = table.GetExchangeSlotUpCost(i);
                var row = new SocietiesUpgradeRow
                {
                    Index = i + 1,
                    Title = string.Format(Localized(IdSlotCount, "{0} 格"), table.GetExchangeSlotsAfter(i)),
                    Desc = string.Format(Localized(IdNeedLvCost, "需社團 Lv{0}・經費 {1}"), needLevel, cost),
                    Value = table.GetExchangeSlotsAfter(i),
                    NeedLevel = needLevel,
                    Cost = cost,
                };
                // No lockedFormat is passed here, so Locked steps get Classify's default "need
                // club level" chip.
                Classify(row, i, next, clubLevel, fund, needLevel, cost, IdSlotLackLv, snap);
                snap.Rows.Add(row);
            }

            // The checks on next keep the table getters from being asked for a step past the last
            // one; once next reaches maxLevel those arguments are 0 and FillButton shows the maxed
            // text.
            FillButton(snap, next, maxLevel,
                Localized(IdSlotUpTo, "擴充至 {0} 格"), next < maxLevel ? table.GetExchangeSlotsAfter(next) : 0,
                Localized(IdSlotMaxed, "已達最大格數"),
                next < maxLevel ? table.GetExchangeSlotUpCost(next) : 0,
                Localized(IdSlotConfirm, "確定花費社團經費 {0} 擴充至 {1} 格？升級後全體社員立即生效。"),
                next < maxLevel ? table.GetExchangeSlotsAfter(next) : 0);
            return snap;
        }

        /// <summary>依目前社團計畫等級與經費組出社團計畫視窗內容。</summary>
        public static SocietiesUpgradeSnapshot BuildPlan(long planLevel, int clubLevel, long fund)
        {
            var snap = new SocietiesUpgradeSnapshot();
            var table = Utility.Singleton.Singleton<Utility.ClubPlanUpLvTable>.Inst;
            // GetAll is only used for its count; each level's requirement and cost are then read
            // by level number.
            var all = table?.GetAll();
            if (all == null || all.Count == 0)
            {
                snap.Button = SocietiesUpgradeButton.NotReady;
                snap.ButtonText = NotReadyText;
                return snap;
            }

            // Row i describes plan level i+1; with planLevel 2 the Lv1 and Lv2 rows are Unlocked
            // and the Lv3 row is checked against club level and fund.
            int currentPlan = (int)planLevel;
            for (int i = 0; i < all.Count; i++)
            {
                int level = i + 1;
                int needLevel = table.GetClubLevel(level);
                int cost = table.GetUpgradeCost(level);
                string planName = SocietiesPlanDefine.Name(level);
                var row = new SocietiesUpgradeRow
                {
                    Index = i,
                    Title = string.IsNullOrEmpty(planName)
                        ? string.Format(Localized(IdPlanLevel, "Lv{0}"), level)
                        : string.Format(Localized(IdPlanLevel, "Lv{0}"), level) + " " + planName,
                    Desc = PlanRequireText(needLevel, cost),
                    Value = level,
                    NeedLevel = needLevel,
                    Cost = cost,
                };
                Classify(row, i, currentPlan, clubLevel, fund, needLevel, cost, IdPlanLackLv, snap,
                    Localized(IdPlanNeedLv, "需社團 Lv{0}"), needLevel);
                // A level with no club-level requirement above 1 and no cost shows no chip,
                // overriding whatever Classify set.
                if (!HasPlanRequire(needLevel, cost))
                    row.Chip = string.Empty;
                snap.Rows.Add(row);
            }

            // nextPlan is the 1-based level the button upgrades to; its cost is read only while
            // currentPlan is below the level count.
            int nextPlan = currentPlan + 1;
            FillButton(snap, currentPlan, all.Count,
                Localized(IdPlanUpTo, "升級至計畫 Lv{0}"), nextPlan,
                Localized(IdPlanMaxed, "已達最高計畫等級"),
                currentPlan < all.Count ? table.GetUpgradeCost(nextPlan) : 0,
                Localized(IdPlanConfirm, "確定花費社團經費 {0} 升級至計畫 Lv{1}？升級後全體社員立即生效。"),
                nextPlan);
            return snap;
        }

        /// <summary>
        /// Chooses the description by which requirements apply: a level of 1 or less counts as none
        /// and cost 0 as free, so (3, 500) shows both, (3, 0) only the level, and (1, 0) the
        /// from-start text.
        /// </summary>
        private static string PlanRequireText(int needLevel, int cost)
        {
            bool hasLevel = needLevel > 1;
            bool hasCost = cost > 0;
            if (hasLevel && hasCost)
                return string.Format(Localized(IdNeedLvCost, "需社團 Lv{0}・經費 {1}"), needLevel, cost);
            if (hasLevel)
                return string.Format(Localized(IdPlanNeedLv, "需社團 Lv{0}"), needLevel);
            if (hasCost)
                return $"{Localized(IdFund, "社團經費")} {cost}";
            return Localized(IdFromStart, "建團即有");
        }

        private static bool HasPlanRequire(int needLevel, int cost)
        {
            return needLevel > 1 || cost > 0;
        }

        /// <summary>
        /// segment is the step index and next is the index of the step that can be upgraded now.
        /// Only the step equal to next can become Ready or Blocked, so at most one row per snapshot
        /// sets BlockedLocKey. lockedFormat and lockedArg replace the Locked chip text.
        /// </summary>
        private static void Classify(SocietiesUpgradeRow row, int segment, int next, int clubLevel, long fund,
                                     int needLevel, int cost, string lackLevelKey, SocietiesUpgradeSnapshot snap,
                                     string lockedFormat = null, int lockedArg = 0)
        {
            if (segment < next)
            {
                row.State = SocietiesUpgradeState.Unlocked;
                row.Chip = Localized(IdUnlocked, "已解鎖");
            }
            else if (segment > next)
            {
                row.State = SocietiesUpgradeState.Locked;
                row.Chip = lockedFormat != null ? string.Format(lockedFormat, lockedArg)
                                                : string.Format(Localized(IdPlanNeedLv, "需社團 Lv{0}"), needLevel);
            }
            else
            {
                // The tip names the missing fund only when the club level already suffices; if
                // both are short, the level key is used.
                bool levelOk = clubLevel >= needLevel;
                bool fundOk = fund >= cost;
                row.State = (levelOk && fundOk) ? SocietiesUpgradeState.Ready : SocietiesUpgradeState.Blocked;
                row.Chip = row.State == SocietiesUpgradeState.Ready ? string.Empty
                                                                    : string.Format(Localized(IdPlanNeedLv, "需社團 Lv{0}"), needLevel);
                if (row.State == SocietiesUpgradeState.Blocked)
                    snap.BlockedLocKey = levelOk ? IdLackFund : lackLevelKey;
            }
        }

        /// <summary>
        /// Reads snap.BlockedLocKey, so it must run after Classify for all rows. A next at or above
        /// maxSegment sets NextIndex to -1 and the Maxed button, with no cost or confirm text.
        /// </summary>
        private static void FillButton(SocietiesUpgradeSnapshot snap, int next,
                                       int maxSegment,
                                       string readyFormat, int readyArg, string maxedText, int cost,
                                       string confirmFormat, int confirmArg)
        {
            snap.NextIndex = next < maxSegment ? next : -1;
            if (next >= maxSegment)
            {
                snap.Button = SocietiesUpgradeButton.Maxed;
                snap.ButtonText = maxedText;
                return;
            }
            snap.ButtonText = string.Format(readyFormat, readyArg);
            // Cost is grouped with the invariant culture, e.g. 12345 becomes "12,345", and a zero
            // cost shows no cost text; ConfirmText gets the raw number without grouping.
            snap.CostText = cost > 0 ? cost.ToString("#,0", CultureInfo.InvariantCulture) : string.Empty;
            snap.ConfirmText = string.Format(confirmFormat, cost, confirmArg);
            snap.Button = string.IsNullOrEmpty(snap.BlockedLocKey)
                ? SocietiesUpgradeButton.Ready
                : SocietiesUpgradeButton.Blocked;
        }

        /// <summary>升級成功後的飄字文案（掛單欄位格數）。</summary>
        public static string SlotDoneText(long slots) => string.Format(Localized(IdSlotDone, "技能交換欄位已擴充至 {0} 格"), slots);

        /// <summary>升級成功後的飄字文案（社團計畫等級）。</summary>
        public static string PlanDoneText(long planLevel) => string.Format(Localized(IdPlanDone, "社團計畫已升級至 Lv{0}"), planLevel);

        /// <summary>
        /// An empty ID returns the fallback without querying LocalizationMGR, and any string it
        /// finds has its slash-n sequences replaced by newlines.
        /// </summary>
        private static string Localized(string messageID, string fallback)
        {
            if (string.IsNullOrEmpty(messageID))
                return fallback;
            var inst = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst;
            string value = inst.GetLocalizedString(messageID);
            if (string.IsNullOrEmpty(value))
                return fallback;
            return value.Replace(NewLineTypo, "\n");
        }
    }
}
