/*
 * Defines the serializable reply and row types for the plan feature, plus static helpers that turn
 * them into display data. BuildRows merges the server's plan list with the plan level table. The
 * name, award, cost and lock helpers resolve text through Localized, which falls back to built-in
 * literals when a message ID has no entry. IsActivatedThisWeek and JoinedAfterActivate compare
 * snapshot times with the server clock and the member cache.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    [Serializable]
    public class SocietiesPlanListInfo
    {
        public int e;
        public long WeekID;
        public long ServerNow;
        public long ResetTime;
        public long ClubFund;
        public long PlanLevel;
        public long SelectedPlanLevel;
        public bool CanManage;
        public long ActivateTime;
        public string ErrString = string.Empty;
        public string s = string.Empty;
        public List<SocietiesPlanInfo> List = new List<SocietiesPlanInfo>();
        public string ActivatorName = string.Empty;
        public long MyActiveDays = SocietiesPlanDefine.UnknownActiveDays;
    }

    [Serializable]
    public class SocietiesPlanRecord
    {
        public long WeekID;
        public long PlanLevel;
        public long PlanPrizeID;
        public long PlanActivateTime;
        public string PlanActivatorName = string.Empty;
    }

    [Serializable]
    public class SocietiesPlanRecordInfo
    {
        public int e;
        public string ErrString = string.Empty;
        public string s = string.Empty;
        public List<SocietiesPlanRecord> Records = new List<SocietiesPlanRecord>();
    }

    [Serializable]
    public class SocietiesPlanInfo
    {
        public long PlanLevel;
        public long PlanCost;
        public long PlanPrizeID;
        public bool Unlocked;
        public bool Selected;
    }

    [Serializable]
    public class SocietiesPlanBuyInfo
    {
        public int e;
        public long WeekID;
        public long PlanPrizeID;
        public long ClubFund;
        public string ErrString = string.Empty;
        public string s = string.Empty;
    }

    [Serializable]
    public class SocietiesPlanUpLvInfo
    {
        public int e;
        public long PlanLevel;
        public long ClubFund;
        public string ErrString = string.Empty;
        public string s = string.Empty;
    }

    public static class SocietiesPlanDefine
    {
        public const int PlanCount = 5;
        public const long NoSelected = 0;
        public const long UnknownActiveDays = -1;
        public const int RecordShowWeeks = 4;

        private const string LockPlanLevelFormat = "需計畫 Lv{0}";

        private const string AwardLabelText = "每位社員可獲得";
        private const string CostFormat = "啟用費 {0}";
        private const string PlanLevelLabelText = "計畫等級";
        private const string LvFormat = "Lv{0}";

        private const long NameIDBase = 31401;
        private const string IDAwardLabel = "31408";
        private const string IDCost = "31409";
        private const string IDNeedPlanLevel = "31412";
        private const string IDPlanLevelLabel = "31441";
        private const string IDLvFormat = "31025";

        private static readonly string[] PlanNames =
        {
            "社團獎章計畫", "金幣計畫", "R 靈感碎片計畫", "SR 靈感碎片計畫", "鑽石計畫"
        };

        /// <summary>
        /// Literal slash-n sequence that Localized turns into a real line break.
        /// </summary>
        private const string NewLineTypo = "/n";

        /// <summary>
        /// False on null or when nothing is selected. A missing ResetTime counts as still active,
        /// and so does an unavailable server clock (service absent or timestamp 0). Otherwise
        /// activation holds until now reaches ResetTime: with ResetTime 1000, now 999 gives true
        /// and now 1000 gives false.
        /// </summary>
        public static bool IsActivatedThisWeek(SocietiesPlanListInfo snapshot)
        {
            if (snapshot == null || snapshot.SelectedPlanLevel == NoSelected)
            {
                return false;
            }

            if (snapshot.ResetTime <= 0)
            {
                return true;
            }

            long now = MonoSingleton<GeneralServiceLocator>.Inst.GetService<Public.Tools.ServerTimeStamp>()?.GetTimeStamp() ?? 0;
            return now <= 0 || now < snapshot.ResetTime;
        }

        /// <summary>
        /// False when ActivateTime or the join time is zero or below. Joining at exactly the
        /// activation time does not count as after.
        /// </summary>
        public static bool JoinedAfterActivate(SocietiesPlanListInfo snapshot)
        {
            if (snapshot == null || snapshot.ActivateTime <= 0)
            {
                return false;
            }

            long joinTime = MyJoinTime();
            return joinTime > 0 && joinTime > snapshot.ActivateTime;
        }

        /// <summary>
        /// Returns 0 when there is no self ID or the member cache has no entry for it;
        /// JoinedAfterActivate treats 0 as unknown.
        /// </summary>
        public static long MyJoinTime()
        {
            int selfId = Singleton<CacheData>.Inst?.SelfInfo?.ID ?? 0;
            if (selfId <= 0)
            {
                return 0;
            }

            return SocietiesMemberCache.Find(selfId)?.JoinTime ?? 0;
        }

        /// <summary>
        /// Levels 1 to 5 map onto PlanNames at index level minus 1, and the message ID is
        /// NameIDBase plus the level, so level 3 uses 31404 with the third name as fallback. Any
        /// other level returns empty, which DisplayName and the list cell take as the cue to build
        /// a generic name.
        /// </summary>
        public static string Name(long planLevel)
        {
            int index = (int)planLevel - 1;
            if (index < 0 || index >= PlanNames.Length)
            {
                return string.Empty;
            }

            return Localized((NameIDBase + planLevel).ToString(), PlanNames[index]);
        }

        public static string LockLabel(long planLevel)
        {
            return string.Format(Localized(IDNeedPlanLevel, LockPlanLevelFormat), planLevel);
        }

        /// <summary>
        /// Always returns a new list. It is empty when the ID is zero or below, or when the table,
        /// prize or settings are missing. Null settings are skipped; every other setting becomes
        /// one award with its type, target and quantity.
        /// </summary>
        public static List<SocietiesAwardInfo> AwardsOf(long planPrizeID)
        {
            var awards = new List<SocietiesAwardInfo>();
            if (planPrizeID <= 0)
            {
                return awards;
            }

            PrizeInfo info = Singleton<PrizeTable>.Inst?.FindDataByID((int)planPrizeID);
            if (info?.PRIZE_SETTING == null)
            {
                return awards;
            }

            for (int i = 0; i < info.PRIZE_SETTING.Count; i++)
            {
                PrizeSetting setting = info.PRIZE_SETTING[i];
                if (setting == null)
                {
                    continue;
                }

                awards.Add(new SocietiesAwardInfo
                {
                    PrizeType = setting.PRIZE_TYPE,
                    TargetID = setting.TARGET_ID,
                    Amount = setting.QUANTITY
                });
            }

            return awards;
        }

        /// <summary>
        /// Without the level table, the server list is returned as is, possibly the snapshot's own
        /// list object. Otherwise rows follow table order. A server row with a matching level is
        /// reused, with the last duplicate winning, and server levels absent from the table are
        /// dropped. Other levels are built from the table: unlocked up to snapshot.PlanLevel, and
        /// selected when equal to SelectedPlanLevel. Example: table levels 1 to 3, PlanLevel 2,
        /// server row for 1 only gives server row 1, built unlocked 2 and locked 3.
        /// </summary>
        public static List<SocietiesPlanInfo> BuildRows(SocietiesPlanListInfo snapshot)
        {
            List<SocietiesPlanInfo> fromServer = snapshot?.List ?? new List<SocietiesPlanInfo>();
            List<ClubPlanUpLvClass> cfg = Singleton<ClubPlanUpLvTable>.Inst?.GetAll();
            if (cfg == null || cfg.Count == 0)
            {
                return fromServer;
            }

            var serverByLevel = new Dictionary<long, SocietiesPlanInfo>(fromServer.Count);
            for (int i = 0; i < fromServer.Count; i++)
            {
                if (fromServer[i] != null)
                {
                    serverByLevel[fromServer[i].PlanLevel] = fromServer[i];
                }
            }

            long unlockedLevel = snapshot?.PlanLevel ?? NoSelected;
            long selectedLevel = snapshot?.SelectedPlanLevel ?? NoSelected;
            var rows = new List<SocietiesPlanInfo>(cfg.Count);
            for (int i = 0; i < cfg.Count; i++)
            {
                ClubPlanUpLvClass it = cfg[i];
                if (it == null)
                {
                    continue;
                }

                if (serverByLevel.TryGetValue(it.CLUB_PLAN_LEVEL, out SocietiesPlanInfo row))
                {
                    rows.Add(row);
                    continue;
                }

                rows.Add(new SocietiesPlanInfo
                {
                    PlanLevel = it.CLUB_PLAN_LEVEL,
                    PlanCost = it.PLAN_COST,
                    PlanPrizeID = it.PLAN_PRIZE_ID,
                    Unlocked = it.CLUB_PLAN_LEVEL <= unlockedLevel,
                    Selected = it.CLUB_PLAN_LEVEL == selectedLevel
                });
            }

            return rows;
        }

        /// <summary>
        /// Falls back to the plan level label plus the Lv format when Name has nothing for this
        /// level.
        /// </summary>
        public static string DisplayName(long planLevel)
        {
            string name = Name(planLevel);
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            return Localized(IDPlanLevelLabel, PlanLevelLabelText) + " "
                + string.Format(Localized(IDLvFormat, LvFormat), planLevel);
        }

        /// <summary>
        /// A null label becomes empty; AwardLabel instead returns empty when there is no body, and
        /// otherwise prefixes the award header.
        /// </summary>
        public static string AwardText(long planPrizeID)
        {
            return SocietiesAwardInfo.Label(AwardsOf(planPrizeID)) ?? string.Empty;
        }

        public static string AwardLabel(long planPrizeID)
        {
            string body = SocietiesAwardInfo.Label(AwardsOf(planPrizeID));
            if (string.IsNullOrEmpty(body))
            {
                return string.Empty;
            }

            return Localized(IDAwardLabel, AwardLabelText) + " " + body;
        }

        public static string AwardHeader { get { return Localized(IDAwardLabel, AwardLabelText); } }

        /// <summary>
        /// Invariant N0 grouping turns 5000 into 5,000 inside the cost text.
        /// </summary>
        public static string CostLabel(long planCost)
        {
            return string.Format(Localized(IDCost, CostFormat), planCost.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// An empty ID or an empty lookup result returns the fallback unchanged; only text found by
        /// the localization manager has its slash-n sequences replaced with line breaks.
        /// </summary>
        public static string Localized(string messageID, string fallback)
        {
            if (string.IsNullOrEmpty(messageID))
            {
                return fallback;
            }

            string value = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst
                .GetLocalizedString(messageID);
            if (string.IsNullOrEmpty(value))
            {
                return fallback;
            }

            return value.Replace(NewLineTypo, "\n");
        }
    }
}
