/*
 * Holds the serializable record for one lobby account level and a struct for broadcasting account
 * level-up events. Trigger fills one shared static instance and passes it to EventMGR.SendNotify.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Event;

namespace Lobby
{
    /// <summary>大廳帳號等級 1 筆資訊。</summary>
    [Serializable]
    public class AccountLevelInfo
    {
        /// <summary>
        /// Plain serialized data. Nothing in this file reads or checks these fields.
        /// </summary>
        public int Level;
        public int SumStr;
        public bool IsBigMilestone;
        public Sprite LevelSprite;
        public int LevelState;
        public string Reward;
        public string RewardStr;
        public Sprite RewardSprite;
        public bool IsReward;
        public bool IsLocked;
        public string Title;
        public List<string> System;
        public List<string> EnableSystem;
        public bool IsNoRewardMilestone;
        public string Tip;
        public int CurScore;
        public int Index;
        public int Count;
        public List<PrizeSetting> PrizeSettings;
    }

    public struct AccountUpLvEvent
    {
        public AccountUpLvEventType Type;
        public AccountUpLvPrizeRedeem AccountUpLvPrizeRedeem;
        public AccountUpLvPrizeInfo AccountUpLvPrizeInfo;
        /// <summary>
        /// One static instance is reused for every notification. Trigger fills it in and then sends
        /// it.
        /// </summary>
        private static AccountUpLvEvent _event;

        /// <summary>
        /// Every call overwrites all three fields. An argument left out becomes null and does not
        /// keep the value from the previous trigger.
        /// </summary>
        public static void Trigger(AccountUpLvEventType type, AccountUpLvPrizeRedeem accountUpLvPrizeRedeem = null, AccountUpLvPrizeInfo accountUpLvPrizeInfo = null)
        {
            _event.Type = type;
            _event.AccountUpLvPrizeRedeem = accountUpLvPrizeRedeem;
            _event.AccountUpLvPrizeInfo = accountUpLvPrizeInfo;
            EventMGR.SendNotify(_event);
        }
    }
}
