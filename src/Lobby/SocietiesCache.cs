/*
 * Holds the latest club data received from the server in static properties and derives red-dot
 * flags from it. Each Set method replaces one cached value. Most setters ignore null so that an
 * empty update keeps the old data, while the invite list and the dispatch slot swap in empty
 * objects instead. Some setters also pass values on: the club fund goes to the plan red dot and
 * the server time goes to the dispatch timer. The Has* properties combine the cached packets, the
 * dispatch timer and the other red-dot helpers into per-feature flags and one overall flag, and
 * Clear wipes every cached value and resets those helpers.
 */
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>
    /// 社团本地缓存
    /// -----------
    /// 保存从 server 收到的社团资料，并提供红点判断
    /// </summary>
    public static class SocietiesCache
    {
        #region Object

        public static SocietiesMyInfo MyInfo { get; private set; }
        public static List<SocietiesApplyInfo> ApplyList { get; private set; }
        public static List<SocietiesLogInfo> LogList { get; private set; }
        public static List<SocietiesRankInfo> RankList { get; private set; }
        public static SocietiesLevelPacketInfo LevelInfo { get; private set; }
        public static SocietiesDailyBossInfo DailyBoss { get; private set; }
        public static SocietiesWeekBossInfo WeekBoss { get; private set; }
        public static SocietiesWeekBossRankListInfo WeekBossRank { get; private set; }
        public static SocietiesDispatchSnapshot Dispatch { get; private set; }
        public static SocietiesPlanListInfo PlanList { get; private set; }
        public static SocietiesReviewListInfo Review { get; private set; }
        public static SocietiesShopListInfo ShopList { get; private set; }
        public static SocietiesRankPrizeRecordInfo RankPrizeRecord { get; private set; }
        public static SocietiesWeekBossPrizeRecordInfo MilestonePrizeRecord { get; private set; }
        public static SocietiesPlanPrizeRecordInfo PlanPrizeRecord { get; private set; }
        public static SocietiesEvaluationPrizeRecordInfo EvaluationPrizeRecord { get; private set; }

        #endregion
        #region Array

        public static List<SocietiesInfo> InviteList { get; private set; }

        #endregion
        #region Property

        /// <summary>
        /// 0 means no reply is pending. ClearPendingInviteReply and Clear both reset it to 0.
        /// </summary>
        public static long PendingInviteReplyClubID { get; private set; }
        public static bool PendingInviteReplyAccept { get; private set; }

        public static void SetMyInfo(SocietiesMyInfo value)
        {
            if (value == null) return;
            MyInfo = value;
            // Keeps the plan red dot's fund in step with this packet. SetPlanList does the same
            // with its own ClubFund.
            SocietiesPlanRedDot.SyncFund(value.ClubFund);
        }
        /// <summary>
        /// Null keeps the previous list. An empty list does replace it, which turns HasPendingApply
        /// off.
        /// </summary>
        public static void SetApplyList(List<SocietiesApplyInfo> value) { if (null != value) ApplyList = value; }
        public static void SetLogList(List<SocietiesLogInfo> value) { if (null != value) LogList = value; }
        public static void SetRankList(List<SocietiesRankInfo> value) { if (null != value) RankList = value; }

        public static void SetLevelInfo(SocietiesLevelPacketInfo value) { if (null != value) LevelInfo = value; }
        public static void SetDailyBoss(SocietiesDailyBossInfo value) { if (null != value) DailyBoss = value; }
        public static void SetWeekBoss(SocietiesWeekBossInfo value) { if (null != value) WeekBoss = value; }
        public static void SetWeekBossRank(SocietiesWeekBossRankListInfo value) { if (null != value) WeekBossRank = value; }
        public static void SetDispatch(SocietiesDispatchSnapshot value)
        {
            if (value == null) return;
            Dispatch = value;
            // The snapshot's ServerNow is passed to the dispatch timer so that
            // HasClaimableDispatch can judge expiry.
            SocietiesDispatchTimer.SyncServerNow(value.ServerNow);
        }

        /// <summary>
        /// 單筆更新派遣槽位；封包為空時換成空槽位。
        /// </summary>
        public static void ApplyDispatchSlot(SocietiesDispatchSlot slot)
        {
            // The slot is dropped when no snapshot has been cached yet, so SetDispatch must run
            // first.
            if (Dispatch == null) return;
            // A null slot becomes an empty slot object, so Dispatch.Slot is non-null after this
            // call.
            Dispatch.Slot = slot ?? new SocietiesDispatchSlot();
        }
        public static void SetPlanList(SocietiesPlanListInfo value)
        {
            if (value == null) return;
            PlanList = value;
            SocietiesPlanRedDot.SyncFund(value.ClubFund);
        }
        public static void SetReview(SocietiesReviewListInfo value) { if (null != value) Review = value; }
        public static void SetShopList(SocietiesShopListInfo value) { if (null != value) ShopList = value; }
        public static void SetRankPrizeRecord(SocietiesRankPrizeRecordInfo value) { if (null != value) RankPrizeRecord = value; }
        public static void SetMilestonePrizeRecord(SocietiesWeekBossPrizeRecordInfo value) { if (null != value) MilestonePrizeRecord = value; }
        public static void SetPlanPrizeRecord(SocietiesPlanPrizeRecordInfo value) { if (null != value) PlanPrizeRecord = value; }
        public static void SetEvaluationPrizeRecord(SocietiesEvaluationPrizeRecordInfo value) { if (null != value) EvaluationPrizeRecord = value; }

        public static void SetInviteList(List<SocietiesInfo> value)
        {
            // Unlike the other setters, this one turns null into an empty list. InviteList then
            // stays non-null until ClearInviteList or Clear runs.
            InviteList = value ?? new List<SocietiesInfo>();
        }

        public static void ClearInviteList() { InviteList = null; }

        /// <summary>
        /// 保存邀請回覆進行中的社團 ID 與是否接受。
        /// </summary>
        public static void SetPendingInviteReply(long clubID, bool accept)
        {
            // Only stores the values. Nothing here checks that clubID is in InviteList.
            PendingInviteReplyClubID = clubID;
            PendingInviteReplyAccept = accept;
        }

        public static void ClearPendingInviteReply()
        {
            PendingInviteReplyClubID = 0;
            PendingInviteReplyAccept = false;
        }

        public static void RemoveInvite(long clubID)
        {
            // Non-positive IDs are ignored. RemoveAll drops every entry with the ID, so duplicates
            // are removed together, and null entries are kept.
            if (InviteList == null || clubID <= 0) return;
            InviteList.RemoveAll(item => item != null && item.ID == clubID);
        }

        public static bool HasAnyRedDot
        {
            get
            {
                // Any one source turns on the overall dot. HasUnclaimedWeekBossPrize is not part
                // of this check.
                return HasPacketRedDot || HasBossRunLeft || HasPendingApply || HasClaimableDispatch
                    || HasPendingInvite || SocietiesNotifyRedDot.HasPending;
            }
        }

        /// <summary>
        /// 任一場首領還有可戰鬥的次數／券。
        /// </summary>
        public static bool HasBossRunLeft
        {
            get
            {
                return HasDailyBossRunLeft || HasWeekBossTicketLeft;
            }
        }

        public static bool HasDailyBossRunLeft
        {
            get
            {
                // A closed boss shows no dot even when free runs are left.
                return DailyBoss != null && DailyBoss.IsOpen && DailyBoss.FreeRunsLeft > 0;
            }
        }

        public static bool HasWeekBossTicketLeft
        {
            get
            {
                // Only the normal ticket counts, and a missing WeekTicket is treated as having
                // none.
                return WeekBoss != null
                    && WeekBoss.IsOpen
                    && WeekBoss.WeekTicket != null
                    && WeekBoss.WeekTicket.HasNormalTicket;
            }
        }

        public static bool HasPendingApply
        {
            // While MyInfo is not yet cached, applications count as pending. Once it is cached,
            // CanReview decides.
            get { return ApplyList != null && ApplyList.Count > 0 && (MyInfo == null || MyInfo.CanReview); }
        }

        public static bool HasClaimableDispatch
        {
            // The slot is claimable when it reports done or when the local timer already sees it
            // as expired. The dot can therefore light before the packet's done flag is set.
            get { return Dispatch != null && Dispatch.Slot != null && (Dispatch.Slot.IsDone || SocietiesDispatchTimer.IsExpired(Dispatch.Slot)); }
        }

        public static bool HasPendingInvite
        {
            get { return InviteList != null && InviteList.Count > 0; }
        }

        public static int PendingInviteCount
        {
            // Returns 0 when the list is null.
            get { return InviteList?.Count ?? 0; }
        }

        /// <summary>查邀請清單中指定社團名稱。</summary>
        public static string FindInviteClubName(long clubID)
        {
            // Returns the name of the first matching entry. It returns null for a non-positive ID,
            // a missing list or no match.
            if (InviteList == null || clubID <= 0) return null;
            for (int i = 0; i < InviteList.Count; i++)
            {
                if (InviteList[i] != null && InviteList[i].ID == clubID)
                    return InviteList[i].Name;
            }
            return null;
        }

        public static bool HasPacketRedDot
        {
            get
            {
                SocietiesRedDot redDot = MyInfo?.RedDot;
                // Any one of the six packet flags is enough. A missing MyInfo or RedDot gives
                // false.
                return redDot != null &&
                    (redDot.Info ||
                     redDot.News ||
                     redDot.Boss ||
                     redDot.Quest ||
                     redDot.Dispatch ||
                     redDot.Plan);
            }
        }

        /// <summary>
        /// 入門燈：有可領里程碑或排名獎賞。
        /// </summary>
        public static bool HasUnclaimedWeekBossPrize
        {
            get
            {
                // Milestone state is read from the cached WeekBoss, and rank prize state from
                // WeekBossRank.
                return SocietiesMilestoneDefine.HasUnclaimedMilestone(WeekBoss)
                    || HasUnclaimedRankPrize;
            }
        }

        public static bool HasUnclaimedRankPrize
        {
            get { return WeekBossRank != null && WeekBossRank.MyPrizeCanGet; }
        }

        public static void Clear()
        {
            // Resets the other red-dot helpers first. It then nulls every cached value, stops the
            // dispatch timer, clears race-group data and cancels the invite notify flow.
            SocietiesNotifyRedDot.Clear();
            SocietiesChatRedDot.Clear();
            SocietiesReportRedDot.Clear();
            SocietiesExchangeRedDot.Clear();
            SocietiesShopRedDot.Clear();
            SocietiesSlotUpgradeRedDot.Clear();
            SocietiesPlanRedDot.Clear();
            MyInfo = null;
            ClearPendingInviteReply();
            ApplyList = null;
            LogList = null;
            RankList = null;
            LevelInfo = null;
            DailyBoss = null;
            WeekBoss = null;
            WeekBossRank = null;
            Dispatch = null;
            SocietiesDispatchTimer.Stop();
            PlanList = null;
            RankPrizeRecord = null;
            MilestonePrizeRecord = null;
            PlanPrizeRecord = null;
            EvaluationPrizeRecord = null;
            SocietiesRaceGroupDefine.Clear();
            Utility.ClubRaceGroupPaceDefine.Clear();
            Review = null;
            ShopList = null;
            // InviteList goes back to null, so HasPendingInvite stays false until SetInviteList
            // runs again.
            InviteList = null;
            SocietiesInviteNotifyFlow.Cancel();
        }
    }
    #endregion
}
