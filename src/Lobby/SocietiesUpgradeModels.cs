/*
 * Plain data handed from the upgrade logic to an upgrade layout. Each row describes one tier with
 * its state, value, level need and cost; the snapshot holds those rows, the button state and the
 * index of the next tier.
 */
using System.Collections.Generic;

namespace Lobby
{
    public class SocietiesUpgradeRow
    {
        public int Index;                        // 0-based cast index
        public SocietiesUpgradeState State;
        public int Value;                        // tier value
        public int NeedLevel;                    // required club level
        public int Cost;                         // upgrade cost
        public bool IsUnlocked => State == SocietiesUpgradeState.Unlocked;
        /// <summary>
        /// True for both Ready and Blocked, the states RenderRow treats as the tier to buy next.
        /// </summary>
        public bool IsNext => State == SocietiesUpgradeState.Ready || State == SocietiesUpgradeState.Blocked;
        public string Title = string.Empty;
        public string Desc = string.Empty;
        public string Chip = string.Empty;
    }

    public class SocietiesUpgradeSnapshot
    {
        public SocietiesUpgradeButton Button;
        public List<SocietiesUpgradeRow> Rows = new List<SocietiesUpgradeRow>();
        public string ButtonText = string.Empty;     // submit button text
        public string CostText = string.Empty;
        public string BlockedLocKey = string.Empty;
        public string ConfirmText = string.Empty;
        public int NextIndex = -1;                   // -1 = none
    }
}
