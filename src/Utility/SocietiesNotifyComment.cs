/*
 * Handles club push notices. A notice passes only with e 0, a known type, and a target of this
 * player's club. Its type then decides the action: kick and disband hand off to
 * SocietiesLeaveClub, and prize delivery shows a tip and asks for the mail list. A role change
 * closes editors the new role may no longer use, and other types go to RefreshByType, gated by
 * CanRefresh. Afterwards the notice and exchange red dots are marked when their UI is closed, the
 * lobby red dot is refreshed, and the notice is rebroadcast through SocietiesNotifyEvent.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesNotifyComment : IPacketHandler
    {
        private const string LocKeyPrizeSent = "31428";
        /// <summary>
        /// Shown only when LocKeyPrizeSent resolves to null or empty.
        /// </summary>
        private const string TxtPrizeSentFallback = "社團計畫已啟用，獎勵將於週日發放";

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesNotifyInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            // e 非 0 為後端錯誤碼，略過
            if (info.e != 0)
            {
                return;
            }

            // Unknown types stop here, before any refresh, red dot or event.
            if (!info.IsKnownType)
            {
                return;
            }

            // Notices meant for another club are dropped just as silently.
            if (!info.IsForMyClub)
            {
                return;
            }

            switch (info.TypeEnum)
            {
                case SocietiesNotifyType.Kicked:
                    // A kick passes false to Apply and a disband passes true; the kick text is
                    // localized here, while the disband text comes from SocietiesLeaveClub.
                    SocietiesLeaveClub.Apply(TxtKicked, false);
                    break;
                case SocietiesNotifyType.Disbanded:
                    SocietiesLeaveClub.Apply(SocietiesLeaveClub.TxtDisbanded, true);
                    break;
                // 獎勵已發放至郵件箱 → 刷新郵件紅點
                case SocietiesNotifyType.PrizeSent:
                    // PrizeSent has no refresh branch of its own, so the plan list is refreshed by
                    // borrowing the PlanUpdate branch of RefreshByType.
                    TipEvent.Trigger(TipEventType.Fade, TxtPrizeSent);
                    RefreshMailRedDot();
                    RefreshByType(SocietiesNotifyType.PlanUpdate);
                    break;
                // IntVal carries the new role as a number; it is narrowed to int and cast to
                // SocietiesRole for the permission checks before the refresh runs.
                case SocietiesNotifyType.RoleChanged:
                    // 職位降級時收掉開著、已無權限的編輯視窗，再刷新
                    CloseLostPermissionViews((SocietiesRole)(int)info.IntVal);
                    RefreshByType(info.TypeEnum);
                    break;
                // 解散倒數期間不刷新
                case SocietiesNotifyType.Disbanding:
                    break;
                default:
                    // Every other known type goes to RefreshByType, which itself ignores the types
                    // it lists as not refreshed.
                    RefreshByType(info.TypeEnum);
                    break;
            }

            // 需點亮提示燈號的類型，不在俱樂部介面時標記紅點
            if (SocietiesNotifyRedDot.ShouldLight(info.TypeEnum) && !InClubUI)
            {
                // This mark is skipped while the club info canvas is open, since InClubUI checks
                // only that canvas.
                SocietiesNotifyRedDot.Mark();
            }

            // Runs for every notice that passed the filters, kick and disband included.
            SocietiesRoom.RefreshLobbyRedDot();

            // 交換所未開啟時收到交換事件 → 標記紅點
            if (SocietiesExchangeRedDot.IsExchangeType(info.TypeEnum) && !CanvasSocietiesExchange.IsOpened)
            {
                SocietiesExchangeRedDot.Mark();
            }

            // Listeners receive the notice only after all local handling, including the leave flow
            // for kick and disband.
            SocietiesNotifyEvent.Trigger(info);
        }

        /// <summary>
        /// 依 Notify 的 Type 判斷要刷新哪些 UI；刻意的「不刷新」分支標明理由，
        /// 不因 Default 放行而漏變更。
        /// </summary>
        private static void RefreshByType(SocietiesNotifyType type)
        {
            // One gate covers every branch, so a notice arriving after leaving the club or logging
            // out requests nothing.
            if (!CanRefresh)
            {
                return;
            }

            // Every request below is tagged Notify as its source.
            string source = "Notify";

            switch (type)
            {
                // Info is always requested; plan and dispatch data are requested only while their
                // canvases are open.
                case SocietiesNotifyType.RoleChanged:
                    SocietiesRefresh.Info(source);

                    if (CanvasSocietiesPlan.IsOpened)
                    {
                        SocietiesRefresh.PlanList(source);
                    }

                    if (CanvasSocietiesDispatch.IsOpened)
                    {
                        SocietiesRefresh.DispatchInfo(source);
                    }

                    break;
                // These types change only the club summary, so only Info is requested.
                case SocietiesNotifyType.ClubLevelUp:
                case SocietiesNotifyType.ExchangeDone:
                case SocietiesNotifyType.ExchangeUpdate:
                case SocietiesNotifyType.ExchangeCreate:
                    SocietiesRefresh.Info(source);
                    break;
                case SocietiesNotifyType.NewApply:
                    SocietiesRefresh.Info(source);
                    SocietiesRefresh.ApplyList(source);
                    break;
                case SocietiesNotifyType.BossKilled:
                    SocietiesRefresh.Info(source);
                    SocietiesRefresh.DailyBossInfo(source);
                    break;
                case SocietiesNotifyType.DispatchDone:
                case SocietiesNotifyType.TrainBonusUpdate:
                    SocietiesRefresh.Info(source);
                    SocietiesRefresh.DispatchInfo(source);
                    break;
                case SocietiesNotifyType.GoalUpdate:
                    SocietiesRefresh.Info(source);
                    break;
                case SocietiesNotifyType.BuildUpdate:
                    SocietiesRefresh.Info(source);
                    SocietiesRefresh.PlanList(source);
                    break;
                case SocietiesNotifyType.PlanUpdate:
                    SocietiesRefresh.Info(source);
                    SocietiesRefresh.PlanList(source);
                    break;
                case SocietiesNotifyType.ReviewUpdate:
                    SocietiesRefresh.Info(source);
                    SocietiesRefresh.ReviewInfo(source);
                    break;
                case SocietiesNotifyType.ShopUpdate:
                    SocietiesRefresh.Info(source);
                    SocietiesRefresh.ShopList(source);
                    break;
                case SocietiesNotifyType.WeekBossUpdate:
                    SocietiesRefresh.Info(source);
                    SocietiesRefresh.WeekBossInfo(source);
                    break;
                // 解散倒數中：不刷新
                case SocietiesNotifyType.Disbanding:
                // 俱樂部解散：不刷新
                case SocietiesNotifyType.Disbanded:
                // 推薦方向變更：不刷新
                case SocietiesNotifyType.RecommendDirectionChanged:
                // PrizeSent 走專屬分支，不會進到這裡
                case SocietiesNotifyType.PrizeSent:
                default:
                    break;
            }
        }

        /// <summary>
        /// 自己的職位被降到不能用該編輯時，把仍開著的視窗收掉。
        /// 門檻沿用各視窗的可編輯條件。
        /// </summary>
        private static void CloseLostPermissionViews(SocietiesRole newRole)
        {
            // Each threshold is compared by enum value in turn, and a new role below several
            // thresholds runs every matching block, closing all of their editors.
            if (newRole < SocietiesRole.Leader)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseBadge);
                SocietiesEvent.Trigger(SocietiesEventType.CloseAppoint);
            }

            if (newRole < SocietiesRole.ViceLeader)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseTextEdit);
                SocietiesEvent.Trigger(SocietiesEventType.CloseManage);
            }

            // Unlike the two blocks above, review and invite are closed only while the review role
            // view is open.
            if (newRole < SocietiesRole.Cadre && CanvasSocietiesMemberModal.IsReviewRoleOpened)
            {
                SocietiesEvent.Trigger(SocietiesEventType.CloseReview);
                SocietiesEvent.Trigger(SocietiesEventType.CloseInvite);
            }
        }

        /// <summary>
        /// 通知郵件 UI 的紅點重新向後端拉取
        /// </summary>
        private static void RefreshMailRedDot()
        {
            // Requires an open socket and a logged-in session; otherwise the mail red dot is not
            // requested.
            if (MonoSingleton<WebSocketService>.Inst == null || !MonoSingleton<WebSocketService>.Inst.IsOpen)
            {
                return;
            }

            if (CacheData.Inst == null || CacheData.Inst.IsLogOut)
            {
                return;
            }

            ClientSend.Inst.MailList("RedPoint");
        }

        private static bool InClubUI
        {
            get
            {
                // Only the club info canvas counts as being in the club UI.
                return CanvasSocietiesInfo.IsOpened;
            }
        }

        /// <summary>
        /// 可刷新 UI 的共同條件：已在社團內、連線中、未登出
        /// </summary>
        internal static bool CanRefresh
        {
            get
            {
                // A club ID of 0 or below means no club, so nothing may refresh.
                if (SocietiesDefine.MyClubID <= 0)
                {
                    return false;
                }

                if (MonoSingleton<WebSocketService>.Inst == null || !MonoSingleton<WebSocketService>.Inst.IsOpen)
                {
                    return false;
                }

                return CacheData.Inst != null && !CacheData.Inst.IsLogOut;
            }
        }

        private static string TxtKicked
        {
            get
            {
                // The kick text is looked up on each read and has no fallback text.
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("669");
            }
        }

        private static string TxtPrizeSent
        {
            get
            {
                string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyPrizeSent);

                // A null or empty lookup falls back to the built-in text.
                return string.IsNullOrEmpty(localized) == false ? localized : TxtPrizeSentFallback;
            }
        }
    }
}
