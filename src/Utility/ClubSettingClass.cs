/*
 * Holds the club-wide tuning values as one serializable object. Its field initializers give a
 * field its value whenever the deserialized data leaves that field out. Fields with no
 * initializer, such as EXCHANGE_UNLOCK_LEVEL and CLUB_RACE_REG_END_WEEKDAY, are 0 unless the data
 * sets them. The two private static builders run from field initializers, so each new instance
 * gets its own freshly built 50-entry prize arrays rather than a shared one.
 */
using Utility.Singleton;
using System;
using UnityEngine;

namespace Utility
{
    [Serializable]
    public class ClubSettingClass
    {
        public int EXCHANGE_UNLOCK_LEVEL;
        public string CLUB_UNLOCK_STAGE = "S1C05";
        public int CLUB_UNLOCK_SCORE = 200;
        public int CLUB_CREATE_COST = 300;
        public int CLUB_BADGE_COUNT = 20;
        public int CLUB_MEMBER_MAX = 30;
        /// <summary>
        /// 8 × 60 × 60 × 1000 = 28,800,000 ms, which is eight hours. The product is computed in
        /// int, where it fits, before it is widened to long.
        /// </summary>
        public long DISPATCH_DURATION_MS = 8 * 60 * 60 * 1000;
        public int DISPATCH_EXP = 100;
        public int DISPATCH_FUND = 120;
        public int DISPATCH_TRAIN = 10;
        public int EXCHANGE_R_PER_DISPATCH = 3;
        public int[] EXCHANGE_PIECE = new int[] { 10, 5, 1 };
        public int[] EXCHANGE_BADGE = new int[] { 50, 10, 1 };
        public int EXCHANGE_OPTIONS = 4;
        public int EXCHANGE_BADGE_MAX = 99;
        /// <summary>
        /// 172,800,000 ms is 48 hours, the same span EXCHANGE_ORDER_EXPIRE_H gives in hours. They
        /// are separate fields, so changing one leaves the other as it is.
        /// </summary>
        public long EXCHANGE_ORDER_EXPIRE_MS = 172800000;
        public int EXCHANGE_DAILY_PER_SLOT = 1;
        public int EXCHANGE_SLOTS_DEFAULT = 3;
        /// <summary>
        /// A jagged array of two-element rows. Each instance gets its own copy from the
        /// initializer.
        /// </summary>
        public int[][] EXCHANGE_SLOT_COST = new int[][] { new int[] { 60000, 4 }, new int[] { 140000, 7 } };
        public float EVAL_EXCHANGE_TARGET_RATE = 0.2f;
        public int MINOR_DAILY_FREE = 1;
        public int[] MINOR_GRADE_DMG_PCT = new int[] { 7500, 5000, 2500, 0 };
        public int TICKET_WEEKLY_FREE = 2;
        public int TICKET_PASS_BONUS = 1;
        public int DIAMOND_RUN_MAX = 2;
        public int[] DIAMOND_RUN_PRICE = new int[] { 20, 40 };
        /// <summary>
        /// ClubWeekBossTable.Verify reads KING_TARGET_LV through ClubSettingTable.Setting. It logs
        /// an error when this value is above the level count of the week-boss seasons.
        /// </summary>
        public int KING_TARGET_LV = 5;
        /// <summary>
        /// Defaults to an empty array rather than null, so reading Length gives 0 instead of
        /// throwing.
        /// </summary>
        public double[] MILESTONE_D = new double[0];
        public int[] TRAIN_THRESHOLDS = new int[] { 600, 1300, 2000, 2750 };
        public int[] TRAIN_DMG_BONUS = new int[] { 5, 8, 12, 15 };
        public int[] EVAL_WEIGHTS = new int[] { 120, 80, 400, 200, 140, 60 };
        public int[] EVAL_GRADE_MIN = new int[] { 850, 700, 550, 400 };
        public int BOSS_RANK_MIN_RUNS = 1;
        public int[] BOSS_RANK_CLUB_TOP_PRIZE_ID = BuildClubTopPrizeDefault();
        public int BOSS_RANK_CLUB_JOIN_PRIZE_ID = 60307;
        public int BOSS_RANK_CLUB_REFRESH_SEC = 60;
        /// <summary>
        /// Seven 0/1 flags, one per weekday position. CLUB_RACE_WEEK_DAYS below uses the same
        /// seven-flag shape.
        /// </summary>
        public int[] CLUB_WEEK_DAYS = new int[] { 0, 0, 0, 0, 0, 1, 1 };
        /// <summary>
        /// Also 172,800,000 ms, which is 48 hours. That is the span DISBAND_COUNTDOWN_H states in
        /// hours, but the two values are stored independently.
        /// </summary>
        public long DISBAND_COUNTDOWN_MS = 172800000;
        public int DISBAND_COUNTDOWN_H = 48;
        public int EXCHANGE_ORDER_EXPIRE_H = 48;
        public int CONTRIB_LOGIN = 2;
        public int CONTRIB_DAILY_TASK = 8;
        public int CONTRIB_PERSON_DAY_MAX = 10;
        public int CONTRIB_CLUB_DAY_MAX = 300;
        /// <summary>
        /// When ClubSettingTable reports CLUB_LEVEL_MAX as server provided, ClubUpLvTable.Verify
        /// compares it with that table's highest CLUB_LEVEL. A mismatch is only logged, and the
        /// level table's own count stays in force.
        /// </summary>
        public int CLUB_LEVEL_MAX = 8;
        public int[] CLUB_LEVEL_EXP = new int[] { 100, 400, 700, 1200, 1500, 1800, 1800 };
        public int EXCHANGE_OFFER_MAX = 4;
        public int EXCHANGE_PIECE_R = 50;
        public int EXCHANGE_PIECE_SR = 10;
        public int EXCHANGE_PIECE_SSR = 1;
        public int BOSS_UNLOCK_LEVEL = 2;
        public int BOSS_DAILY_RUNS = 2;
        public int BOSS_WEEKLY_RUNS = 2;
        public int BOSS_TEAM_SIZE = 1;
        public int BOSS_DIFFICULTY_COUNT = 3;
        public int BOSS_CHEST_CLAIM_DAY = 7;
        public int QUEST_MULT_LOGIN = 5;
        public int QUEST_MULT_DRILL = 8;
        public int EVENT_QUEST_MULT = 100;
        public int[][] CLUB_RACE_PACE_M = new int[][] { new int[] { 250, 0 }, new int[] { 300, -50 }, new int[] { 350, -150 } };
        public int[] CLUB_RACE_ROUND_POINT = new int[] { 8, 7, 6, 5, 4, 3, 2, 1 };
        public int CLUB_RACE_ROUND_RUN = 9;
        public int CLUB_RACE_OPEN_MINUTE = 60;
        public int CLUB_RACE_SEASON_ROUND = 4;
        public int CLUB_RACE_GROUP_SIZE = 8;
        public int[] CLUB_RACE_MILESTONE_M = new int[] { 6000, 9000, 12000 };
        public int CLUB_RACE_QUAL_RUN_ROUND = 3;
        public int CLUB_RACE_QUAL_ROUND_SEASON = 2;
        public int[] CLUB_RACE_WEEK_DAYS = new int[] { 0, 1, 1, 1, 0, 0, 0 };
        public int CLUB_RACE_REG_END_HOUR = 12;
        public int CLUB_RACE_REG_END_WEEKDAY;
        public int CLUB_RACE_OPEN_HOUR = 20;
        public float[] CLUB_RACE_NPC_RATIO = new float[] { 0.5f, 0.75f };
        public int CLUB_RACE_NPC_BASE_M = 7000;
        public int CLUB_RACE_MIN_HUMAN_LAST_GROUP = 2;
        public int CLUB_RACE_RANK_INIT = 1000;
        /// <summary>
        /// Eight IDs, the same count as CLUB_RACE_ROUND_POINT and CLUB_RACE_GROUP_SIZE. Some IDs
        /// repeat across neighbouring positions.
        /// </summary>
        public int[] CLUB_RACE_ROUND_PRIZE_ID = new int[] { 60721, 60722, 60723, 60724, 60724, 60725, 60725, 60725 };
        public int[] CLUB_RACE_SEASON_TOP_PRIZE_ID = BuildRaceSeasonTopPrizeDefault();
        public int CLUB_RACE_SEASON_JOIN_PRIZE_ID = 60757;

        /// <summary>
        /// Builds a 50-slot array for ranks 1 to 50 in four tiers. Ranks 1, 2 and 3 each get their
        /// own ID, ranks 4 to 10 share one ID, ranks 11 to 20 share the next, and ranks 21 to 50
        /// share the last. For example, rank 15 falls through to the i &lt;= 20 branch and gets
        /// 60305.
        /// </summary>
        private static int[] BuildClubTopPrizeDefault()
        {
            var a = new int[50];
            // The loop counts ranks from 1 but writes to a[i - 1], so rank 1 fills index 0 and
            // rank 50 fills index 49.
            for (var i = 1; i <= a.Length; ++i)
            {
                if (i == 1) a[i - 1] = 60301;
                else if (i == 2) a[i - 1] = 60302;
                else if (i == 3) a[i - 1] = 60303;
                else if (i <= 10) a[i - 1] = 60304;
                else if (i <= 20) a[i - 1] = 60305;
                else a[i - 1] = 60306;
            }
            return a;
        }

        /// <summary>
        /// Uses the same tier layout as BuildClubTopPrizeDefault with its own ID set: rank 7 falls
        /// into the i &lt;= 10 tier and gets 60754.
        /// </summary>
        private static int[] BuildRaceSeasonTopPrizeDefault()
        {
            var a = new int[50];
            for (var i = 1; i <= a.Length; ++i)
            {
                if (i == 1) a[i - 1] = 60751;
                else if (i == 2) a[i - 1] = 60752;
                else if (i == 3) a[i - 1] = 60753;
                else if (i <= 10) a[i - 1] = 60754;
                else if (i <= 20) a[i - 1] = 60755;
                else a[i - 1] = 60756;
            }
            return a;
        }
    }
}
