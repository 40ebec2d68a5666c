/*
 * Keeps pass ticket configs exactly as parsed from JSON and finds one by wrapper ID.
 * PassTicketConf checks whether a time falls in its period through SeasonTime, works out the
 * highest reachable level, and picks the levels to show. That pick depends on
 * PassTicketConfLevel.HasReward, which decides whether a level 0 row is kept. On null or empty
 * input SaveData records False and keeps the previous list.
 */
using System.Collections.Generic;

namespace Utility
{
    public class PassTicketsTable : Singleton.Singleton<PassTicketsTable>
    {
        PassTicketConf _passTicketConf;

        public PassTicketConf PassTicketConf => _passTicketConf;
        List<PassTicketConfInit> configList = new List<PassTicketConfInit>();

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("PassTicketConf _ False");
                return;
            }
            Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("PassTicketConf _ True");

            configList = new List<PassTicketConfInit>();
            // The parsed list is stored as is. Entries with a null Setting are kept, so
            // FindDataByID can return null even for an ID that is present.
            configList = TableJson.DeserializeList<PassTicketConfInit>(data, "PassTicketConf");
        }

        public PassTicketConf FindDataByID(int ID)
        {
            PassTicketConf tempData = null;
            // The loop never breaks early, so with duplicate IDs the last match wins. The cost
            // grows with the number of configs.
            foreach (PassTicketConfInit conf in configList)
            {
                if (conf.ID == ID)
                {
                    tempData = conf.Setting;
                }
            }
            return tempData;
        }
    }

    [System.Serializable]
    public class PassTicketConfInit
    {
        public int ID;
        public PassTicketConf Setting;
    }

    [System.Serializable]
    public class PassTicketConf
    {
        public int PASS_TICKET_ID;
        public string PASS_TICKET_TYPE;
        public long START_TIME;
        public long END_TIME;
        public List<PassTicketConfLevel> LEVELS;
        public int BUY_PASS_EXP;
        public int BUY_PASS_LV;
        public List<PassTicketConfReward> HIGH_PASS_ITEM;
        public int HIGH_PASS_EXP;
        public int WIN_EXP;
        public int LOSE_EXP;
        public int DAY_LIMIT;
        /// <summary>
        /// Nullable so a field missing from the JSON stays null instead of reading as false or 0.
        /// </summary>
        public bool? BATTLE_EXP_ENABLE;
        public bool? EVENT_EXP_ENABLE;
        public int? EVENT_EXP_DAY_LIMIT;

        /// <summary>
        /// Exact, case-sensitive string comparison.
        /// </summary>
        public bool IsSeasonPass => PASS_TICKET_TYPE == "SeasonPassTicket";

        public bool IsInPeriod(long nowMs)
        {
            return SeasonTime.InRange(START_TIME, END_TIME, nowMs);
        }

        // 通行證的真實可達等級上限：取「有 EXP 條件」的最大等級。
        // 例：Lv10 無 EXP 條件 → 上限是 9，第 10 級不算可解鎖等級。
        // 若沒有任何一級帶 EXP 條件 → 退回「最大 LEVEL」。
        public int MaxValidLevel
        {
            get
            {
                if (LEVELS == null)
                {
                    return 0;
                }

                int maxWithCondition = 0;   // 有 EXP 條件的最大 LEVEL
                int maxAny = 0;             // 所有等級中的最大 LEVEL（退路）
                foreach (PassTicketConfLevel level in LEVELS)
                {
                    if (level == null || level.LEVEL <= 0)
                    {
                        continue;
                    }
                    if (level.LEVEL > maxAny)
                    {
                        maxAny = level.LEVEL;
                    }
                    // Only levels with NEXT_LV_EXP above 0 count as reachable. Example: levels 0
                    // to 5 all with NEXT_LV_EXP 0 leave maxWithCondition at 0, so the result falls
                    // back to maxAny, which is 5.
                    if (level.NEXT_LV_EXP > 0 && level.LEVEL > maxWithCondition)
                    {
                        maxWithCondition = level.LEVEL;
                    }
                }

                // Gives 0 when LEVELS is empty or every row is null or has a LEVEL of 0 or less.
                return maxWithCondition > 0 ? maxWithCondition : maxAny;
            }
        }

        // 顯示層用：列出不超過上限的等級；LEVEL 0 只在有獎勵時保留。
        public List<PassTicketConfLevel> GetDisplayLevels()
        {
            List<PassTicketConfLevel> result = new List<PassTicketConfLevel>();
            if (LEVELS == null)
            {
                return result;
            }

            int cap = MaxValidLevel;
            foreach (PassTicketConfLevel level in LEVELS)
            {
                // Rows keep their order from LEVELS. With a cap of 9, a LEVEL 10 row is hidden.
                if (level == null || level.LEVEL > cap)
                {
                    continue;
                }
                // Rows at or below 0 always pass the cap, so they are filtered here and kept only
                // when they carry a reward.
                if (level.LEVEL <= 0 && !level.HasReward)
                {
                    continue;
                }
                result.Add(level);
            }
            return result;
        }
    }

    [System.Serializable]
    public class PassTicketConfLevel
    {
        public int LEVEL;
        public List<PassTicketConfReward> FREE;
        public List<PassTicketConfReward> BUY;
        public int NEXT_LV_EXP;

        // 免費或付費獎勵中是否有任何物品。
        public bool HasReward => ContainsReward(FREE) || ContainsReward(BUY);

        static bool ContainsReward(List<PassTicketConfReward> rewards)
        {
            if (rewards == null)
            {
                return false;
            }
            foreach (PassTicketConfReward reward in rewards)
            {
                // A reward counts if it names an ITEM or has a nonzero PRIZE_ID. COUNT is not
                // checked, so a reward with a count of 0 still counts.
                if (reward != null && (!string.IsNullOrEmpty(reward.ITEM) || reward.PRIZE_ID != 0))
                {
                    return true;
                }
            }
            return false;
        }
    }

    [System.Serializable]
    public class PassTicketConfReward
    {
        public string ITEM;
        public int PRIZE_ID;
        public int COUNT;
    }
}
