/*
 * Defines integer codes for account level-up states and rewards, plus string keys for unlockable
 * systems; each AccountUpLvEnableSystemType instance maps every system key to the CurrentLevel
 * code.
 */
using System.Collections.Generic;


namespace Lobby
{
    public class AccountUpLvType
    {
        /// <summary>
        /// Level-state codes sit in the 100s and prize-state codes in the 200s, so the two groups
        /// never share a value.
        /// </summary>
        public const int Level        = 100;
        public const int CurrentLevel = 101;
        public const int UnLevel      = 102;

        public const int Prize        = 200;
        public const int UnPrize      = 201;
        public const int ClaimedPrize = 202;
    }

    public class AccountUpLvEnableSystemType
    {
        public const string Prize          = "獎勵";
        public const string Shop           = "商城";
        public const string DailyActivities= "每日活動";
        public const string DrawCard       = "抽卡";
        public const string Guild          = "公會";

        /// <summary>
        /// The property is get-only, so the dictionary reference cannot be replaced, but its
        /// entries can still be changed.
        /// </summary>
        public Dictionary<string, int> Types { get; }

        public AccountUpLvEnableSystemType()
        {
            // All five keys start at CurrentLevel, and a lookup with any other string through the
            // indexer throws KeyNotFoundException.
            this.Types = new Dictionary<string, int>()
            {
                { Prize          , AccountUpLvType.CurrentLevel },
                { Shop           , AccountUpLvType.CurrentLevel },
                { DailyActivities, AccountUpLvType.CurrentLevel },
                { DrawCard       , AccountUpLvType.CurrentLevel },
                { Guild          , AccountUpLvType.CurrentLevel },
            };
        }
    }
}
