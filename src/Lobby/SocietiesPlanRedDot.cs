/*
 * Decides whether the club plan red dot shows for a manager. Each dot combines a seen flag, set by
 * MarkUpgradeSeen or MarkActivateSeen, with a condition recomputed from SocietiesCache and the
 * upgrade table on every read, so once seen it stays off until Clear resets the flags. The fund
 * used in the checks is the last value passed to SyncFund, or the cached club fund until one is
 * synced; Clear also drops the synced fund.
 */
using Utility;

namespace Lobby
{
    // Plan red dot for club managers. Shows while a plan upgrade or a plan
    // activation is available and has not been acknowledged.
    public static class SocietiesPlanRedDot
    {
        public static bool UpgradeSeen { get; private set; }
        public static bool ActivateSeen { get; private set; }

        public static bool HasUpgradeDot { get { return !UpgradeSeen && CanUpgrade; } }
        public static bool HasActivateDot { get { return !ActivateSeen && CanActivate; } }
        public static bool HasDot { get { return HasUpgradeDot || HasActivateDot; } }

        public static bool CanUpgrade
        {
            get
            {
                SocietiesMyInfo info;
                if (!IsManager(out info)) return false;

                Utility.ClubPlanUpLvTable table = Utility.Singleton.Singleton<Utility.ClubPlanUpLvTable>.Inst;
                if (table == null) return false;

                // Takes the higher of the member info level and the cached plan list level; a
                // missing plan list counts as 0.
                long currentLevel = global::System.Math.Max(info.PlanLevel, SocietiesCache.PlanList?.PlanLevel ?? 0L);
                // A table max of zero or less falls back to 5.
                int maxLevel = table.MaxPlanLevel > 0 ? table.MaxPlanLevel : 5;
                if (currentLevel >= maxLevel) return false;

                int nextLevel = (int)currentLevel + 1;
                // Example: at level 2 the check needs a table row for level 3, a positive cost for
                // it, a club level at least the one that row requires, and a fund covering the
                // cost.
                if (table.FindByPlanLevel(nextLevel) == null) return false;

                int cost = table.GetUpgradeCost(nextLevel);
                if (cost <= 0) return false;
                if (info.Level < table.GetClubLevel(nextLevel)) return false;

                return Fund(info) >= cost;
            }
        }

        public static bool CanActivate
        {
            get
            {
                SocietiesMyInfo info;
                if (!IsManager(out info)) return false;
                SocietiesPlanListInfo list = SocietiesCache.PlanList;
                // Activation is only offered while the plan list reports SelectedPlanLevel 0; any
                // other value, or no list, returns false.
                if (list == null || list.SelectedPlanLevel != 0L) return false;

                long fund = Fund(info);
                global::System.Collections.Generic.List<SocietiesPlanInfo> plans = SocietiesPlanDefine.BuildRows(list);
                // Returns true as soon as one built row is unlocked, has a positive cost and is
                // affordable.
                for (int i = 0; i < plans.Count; i++)
                    if (IsActivatable(plans[i], fund)) return true;
                return false;
            }
        }

        // Per-row sign: only while the activate dot is up and this entry is activatable.
        public static bool ShowOnRow(SocietiesPlanInfo plan)
        {
            // Uses the same fund rule as the dot; a null MyInfo with no synced fund gives 0.
            return HasActivateDot && IsActivatable(plan, Fund(SocietiesCache.MyInfo));
        }

        // Latest fund served by the plan list refresh; < 0 = none served.
        private static long _latestFund = -1L;
        /// <summary>
        /// Any negative value passed here acts as if no fund was synced, since Fund checks for less
        /// than 0.
        /// </summary>
        public static void SyncFund(long fund) { _latestFund = fund; }

        public static void MarkUpgradeSeen()
        {
            UpgradeSeen = true;
        }

        public static void MarkActivateSeen()
        {
            ActivateSeen = true;
        }

        public static void Clear()
        {
            UpgradeSeen = false;
            ActivateSeen = false;
            _latestFund = -1L;
        }

        private static bool IsManager(out SocietiesMyInfo info)
        {
            info = SocietiesCache.MyInfo;
            // Cadre and any role ordered above it count as managers.
            return info != null && info.HasClub && info.MyRole >= SocietiesRole.Cadre;
        }

        private static long Fund(SocietiesMyInfo info)
        {
            if (_latestFund < 0L) return info != null ? info.ClubFund : 0L;
            return _latestFund;
        }

        private static bool IsActivatable(SocietiesPlanInfo plan, long fund)
        {
            return plan != null && plan.Unlocked && plan.PlanCost > 0L && fund >= plan.PlanCost;
        }
    }
}
