using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// Exchange slot expansion tip and red-dot condition.
    /// </summary>
    public static class SocietiesSlotUpgradeRedDot
    {
        private static string TxtLobbyTip => FallbackText.Get(
            "31247",
            "技能交換欄位可以擴充了，快到社團看看吧！",
            "技能交换栏位可以扩充了，快到社团看看吧！",
            "Skill Exchange slots can now be expanded. Check your club!");

        // Reset by Clear().
        private static bool _tipShown;
        public static bool Seen { get; private set; }

        /// <summary>shown once the player can upgrade and hasn't entered the expansion view yet.</summary>
        public static bool HasDot => !Seen && CanUpgrade;

        /// <summary>Upgradable: role of at least 2 + not at max + cost configured + level and fund both met.</summary>
        public static bool CanUpgrade
        {
            get
            {
                var info = SocietiesCache.MyInfo;
                // A missing club or a role value below 2 never shows the dot.
                if (info == null || !info.HasClub || info.MyRole < SocietiesRole.ViceLeader) return false;

                var setting = Singleton<ClubSettingTable>.Inst;
                int cur = (int)info.ExchangeSlotLevel;
                if (setting == null || cur >= setting.ExchangeSlotMaxLevel) return false;

                // a missing or zero cost tier is not upgradable
                int cost = setting.GetExchangeSlotUpCost(cur);
                // A missing or zero cost tier counts as not upgradable, even when level and fund
                // are met.
                if (cost <= 0) return false;

                return info.Level >= setting.GetExchangeSlotUpNeedClubLevel(cur) && info.ClubFund >= cost;
            }
        }

        /// <summary>Social-button tip in the lobby; shown at most once until Clear.</summary>
        public static void TryShowLobbyTip()
        {
            // The flag is set before the tip fires, so the tip shows at most once until Clear,
            // even if the dot goes away and comes back.
            if (_tipShown || !HasDot) return;
            _tipShown = true;
            TipEvent.Trigger(TipEventType.Fade, TxtLobbyTip);
        }

        /// <summary>Entering the expansion view clears the dot.</summary>
        public static void MarkSeen()
        {
            // Only Clear resets this, so the dot stays hidden after a visit even if a later tier
            // becomes affordable.
            Seen = true;
        }

        public static void Clear()
        {
            Seen = false;
            _tipShown = false;
        }
    }
}
