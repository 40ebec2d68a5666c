/*
 * Gates nickname changes on the cost reported in the cached self info: -1 blocks changes, 0 asks a
 * plain confirmation, and a positive cost asks the player to confirm that price. ConfirmAndSend
 * runs the confirm dialog asynchronously, and on Confirm it rechecks that changing is still
 * allowed and the cost unchanged before sending the request through ClientSend. Two static flags
 * keep requests single: _isConfirming blocks a second dialog while one is open, and _isPending
 * blocks new requests after a send until OnResult or Clear is called or 15 seconds of real time
 * pass. CanChange combines the cost and pending checks, and CostHint formats the price text for
 * display.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 改名限制：依伺服器回報的 Cost 決定能否改名。
    /// Cost==-1 禁用（登出後沒有資料時也是 -1）；Cost==0 免費改名；Cost>0 先跳「花費 N 鑽石」確認框，確定才送出。
    /// 送出後進入等待狀態，收到伺服器結果或逾時才解除。
    /// </summary>
    public static class NickNameChangeLimit
    {
        public const int COST_DISABLED = -1;

        private const string CONFIRM_KEY = "456";                     // 免費改名的確認文字
        private const string PAID_CONFIRM_KEY = "8514";               // 付費改名的確認文字，找不到時用下面的 fallback
        private const string PAID_CONFIRM_FALLBACK_TW = "修改學院名稱需花費 {0} 鑽石，確定是否修改？";
        private const string PAID_CONFIRM_FALLBACK_CN = "修改学院名称需花费 {0} 钻石，确定是否修改？";
        private const string PAID_CONFIRM_FALLBACK_EN = "Changing your name costs {0} Diamonds. Continue?";
        private const string COST_HINT_KEY = "8517";                  // 改名費用提示文字，找不到時用下面的 fallback
        private const string COST_HINT_FALLBACK_TW = "第一次修改免費，之後每次 {0} 鑽石";
        private const string COST_HINT_FALLBACK_CN = "第一次修改免费，之后每次 {0} 钻石";
        private const string COST_HINT_FALLBACK_EN = "First change is free, then {0} Diamonds each time.";
        // Cost 不是正值時，費用提示顯示的預設價格。
        private const int PAID_COST_FALLBACK = 300;
        private const string CANCEL_KEY = "14";                       // 「取消」
        private const string OK_KEY = "71";                           // 「確定」
        private const string FAILED_KEY = "8423";                     // 「修改學院名稱失敗」
        /// <summary>
        /// Measured against Time.realtimeSinceStartup, so the lock expires even while the game is
        /// paused or timeScale is 0.
        /// </summary>
        private const float PENDING_TIMEOUT = 15f;                    // 伺服器永遠不回覆時解除自鎖用
        private static bool _isPending;
        /// <summary>
        /// Only meaningful while _isPending is true; it is set together with _isPending after a
        /// successful send.
        /// </summary>
        private static float _pendingSince;
        private static bool _isConfirming;

        /// <summary>伺服器回報的改名費用；-1 表示禁用，沒有玩家資料時也是 -1。</summary>
        public static int Cost
        {
            // When SelfInfo is null the cost falls back to COST_DISABLED, so CanChange is false
            // until player data exists.
            get { return Singleton<CacheData>.Inst.SelfInfo?.NickNameChangeCost ?? COST_DISABLED; }
        }

        /// <summary>改名費用提示文字；禁用時回傳空字串。價格不是正值時用 PAID_COST_FALLBACK。</summary>
        public static string CostHint
        {
            get
            {
                int cost = Cost;
                if (cost == COST_DISABLED)
                {
                    return string.Empty;
                }
                // Example: cost -1 returns an empty string, cost 50 formats 50, and cost 0 formats
                // PAID_COST_FALLBACK (300) because the hint describes the paid price rather than
                // the free change.
                return string.Format(FallbackText.Get(COST_HINT_KEY, COST_HINT_FALLBACK_TW, COST_HINT_FALLBACK_CN, COST_HINT_FALLBACK_EN), cost > 0 ? cost : PAID_COST_FALLBACK);
            }
        }

        /// <summary>未禁用且沒有等待中的改名請求時才可改名。</summary>
        public static bool CanChange
        {
            get { return Cost != COST_DISABLED && !IsPendingActive; }
        }

        private static bool IsPendingActive
        {
            // Even if OnResult never arrives, this turns false once 15 seconds have passed since
            // the send, so CanChange becomes true again without resetting _isPending.
            get { return _isPending && Time.realtimeSinceStartup - _pendingSince < PENDING_TIMEOUT; }
        }

        /// <summary>
        /// 改名請求唯一閘門：先跳確認框，確定才送、取消就不送出。
        /// </summary>
        public static void ConfirmAndSend(string nickname, Action onSent)
        {
            ConfirmAndSendAsync(nickname, onSent).Forget();
        }

        /// <summary>
        /// 伺服器回覆結果（成功或失敗）；收到任何回覆都解除等待狀態。
        /// </summary>
        public static void OnResult()
        {
            // Does not touch _isConfirming, so an open dialog is unaffected and still rechecks
            // CanChange when it closes.
            _isPending = false;
        }

        public static void Clear()
        {
            _isPending = false;
            _isConfirming = false;
        }

        private static string GetConfirmContent(int cost)
        {
            // Callers reach this only when CanChange is true, so cost here is 0 or positive; 0
            // uses the free confirmation text.
            if (cost <= 0)
            {
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(CONFIRM_KEY);
            }
            return string.Format(FallbackText.Get(PAID_CONFIRM_KEY, PAID_CONFIRM_FALLBACK_TW, PAID_CONFIRM_FALLBACK_CN, PAID_CONFIRM_FALLBACK_EN), cost);
        }

        private static async UniTaskVoid ConfirmAndSendAsync(string nickname, Action onSent)
        {
            // Returning here while a dialog is open stops a second tap from stacking another
            // confirmation window.
            if (_isConfirming || !CanChange)
            {
                return;
            }

            _isConfirming = true;
            // The cost is captured before the dialog so the price shown can be compared with the
            // price after the player answers.
            int cost = Cost;
            MessageBox.BoxResult result;
            try
            {
                result = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowSubmitWindowResult(
                    "",
                    GetConfirmContent(cost),
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(CANCEL_KEY),
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(OK_KEY),
                    true,
                    false,
                    false,
                    false,
                    "",
                    false,
                    false
                );
            }
            finally
            {
                // Cleared in finally so a faulted or cancelled dialog does not leave confirmation
                // blocked for good.
                _isConfirming = false;
            }

            // Besides Cancel, the request is dropped if a send went pending or the server cost
            // changed while the dialog was open, so the player is never charged a price other than
            // the one shown.
            if (result != MessageBox.BoxResult.Confirm || !CanChange || Cost != cost)
            {
                return;
            }

            // A false return means the request was not sent, so the failure box is shown and no
            // pending state is entered.
            if (!Singleton<ClientSend>.Inst.SelfNickname(nickname, false))
            {
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult(
                    "",
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(FAILED_KEY),
                    false
                ).Forget();
                return;
            }

            // The pending lock starts only after a successful send, and onSent runs after it so
            // callers see CanChange as false.
            _isPending = true;
            _pendingSince = Time.realtimeSinceStartup;
            onSent?.Invoke();
        }
    }
}
