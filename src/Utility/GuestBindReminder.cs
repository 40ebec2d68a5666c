/*
 * Gates the purchase entry for guest accounts. Intercept asks NeedRemind whether a reminder is due
 * and, if so, starts ShowTipAsync and reports that it has taken over the purchase. NeedRemind
 * rejects the reminder during the CBT period, for items that are not real money, once the stored
 * tip state is no longer zero, when any binding is present or the binding info is missing, after a
 * first recharge, or when the tip text is empty. The player's choice is saved as the tip state
 * before the code acts on it, so the reminder appears at most once. Cancel resumes the purchase,
 * and confirm opens account management instead.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 訪客帳號充值前的綁定提醒控制器
    /// 條件：訪客（未綁定信箱 & Apple & FB & Gmail & Discord）+ 非 cbt + 本地旗標未確認
    /// 流程：儲值前 → 提醒窗 → 取消(繼續進入購買) / 綁定帳號(導向綁定頁面)
    /// 行為：儲值前提醒的取消鈕會延續原本的購買流程，綁定鈕則前往綁定帳號頁面
    /// </summary>
    public static class GuestBindReminder
    {
        // ── 訊息表 key ────────────────────────────────
        private const string LocalizationKeyGuestBindTip = "8384";  // 訪客提示
        private const string LocalizationKeyCancel = "14";         // 取消
        private const string LocalizationKeyBindAccount = "484";    // 綁定帳號

        // IapBindTipState 本地旗標值（0=從未出現 / 1=出現過取消 / 2=點過前往綁定）
        const int TipStateNotShown = 0;
        const int TipStateCanceled = 1;
        const int TipStateGoBind = 2;

        /// <summary>
        /// 購買入口攔截。條件符合時顯示提醒窗並於玩家決定後續行為。
        /// </summary>
        /// <param name="storeId">商品 Id</param>
        /// <param name="continuePurchase">繼續原本購買流程的回呼</param>
        public static bool Intercept(int storeId, System.Action continuePurchase)
        {
            // A true result means the caller must not go on with the purchase itself, because
            // continuePurchase runs later only if the player cancels. A false result means nothing
            // was shown and the callback is never invoked.
            if (!NeedRemind(storeId))
                return false;

            ShowTipAsync(continuePurchase).Forget();
            return true;
        }

        // ── 條件判斷 ───────────────────────────────────

        private static bool NeedRemind(int storeId)
        {
            // 測試服不提示
            if (Singleton<ServerSchedule>.Inst.IsCbtPeriod)
                return false;

            // 只在真錢商品時提示
            if (!Singleton<StoreTable>.Inst.IsRealMoney(storeId))
                return false;

            // 曾經出現過提示
            if (Singleton<UserEditorHandler>.Inst.GuestIapBindTipState != TipStateNotShown)
                return false;

            // 已綁帳號
            if (IsAccountBound())
                return false;

            // 已完成首充 不提示
            if (Singleton<CacheData>.Inst.SelfInfo != null && Singleton<CacheData>.Inst.SelfInfo.FirstRecharged)
                return false;
            
            // 訪客提示文字為空時不顯示（避免只剩綁定按鈕造成誤導）
            if (string.IsNullOrEmpty(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyGuestBindTip)))
            {
                Debug.LogWarning($"[GuestBindReminder] 訊息表缺 key {LocalizationKeyGuestBindTip}，略過綁定提醒");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 檢查是否已綁定任一支方式。
        /// BindListInfo 採 fail-open 策略：物件為 null 時視同不需提醒。
        /// </summary>
        private static bool IsAccountBound()
        {
            var bindInfo = Singleton<CacheData>.Inst.BindListInfo;
            if (bindInfo == null)
                return true;

            // Returns true as soon as any one of the five bindings reports IsBinding; a null entry
            // counts as unbound.
            return IsBinding(bindInfo.AppleBinding)
                || IsBinding(bindInfo.EmailBinding)
                || IsBinding(bindInfo.FbBinding)
                || IsBinding(bindInfo.GmailBinding)
                || IsBinding(bindInfo.DiscordBinding);
        }

        private static bool IsBinding(BindStateInfo info)
        {
            return info != null && info.IsBinding;
        }

        // ── UI 流程 ────────────────────────────────────

        private static async UniTaskVoid ShowTipAsync(System.Action continuePurchase)
        {
            string content = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyGuestBindTip);
            string cancel = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyCancel);
            string confirm = LocalizationMGR.Inst.GetLocalizedString(LocalizationKeyBindAccount);

            var canvasMsgBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            
            // The title is empty, and the cancel and confirm labels come from the localized
            // strings above.
            var result = await canvasMsgBox.ShowSubmitWindowResult("", content, cancel, confirm);

            // Any result other than Confirm is treated as a cancel and resumes the purchase.
            if (result == MessageBox.BoxResult.Confirm)
            {
                // 前往綁定，購買流程丟棄
                Singleton<UserEditorHandler>.Inst.SetGuestIapBindTipState(TipStateGoBind);
                GoToBindAccount();
            }
            else
            {
                // 取消，標記為已顯示，繼續原本購買流程
                Singleton<UserEditorHandler>.Inst.SetGuestIapBindTipState(TipStateCanceled);
                continuePurchase?.Invoke();
            }
        }
        
        /// <summary>
        /// Runs as nested callbacks. The settings page is created and opened first, then account
        /// management is created, and only after that is the waiting screen ended and account
        /// management opened.
        /// </summary>
        private static void GoToBindAccount()
        {
            // 開啟 Waiting 等待畫面，避免設定 UI 尚未 ready 時使用者點到下層按鈕
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);

            // 確保設定頁已建立
            Singleton<LobbyCreate>.Inst.CloneSetting(() =>
            {
                // 開啟設定頁
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Setting, StoreTarget.None, playAudio: true);

                // 帳號管理建立完成後結束等待畫面並開啟帳號管理
                Singleton<LobbyCreate>.Inst.CloneAccountManage(() =>
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    SettingEvent.Trigger(SettingEventType.OpenAccountManage);
                });
            });
        }
    }
}
