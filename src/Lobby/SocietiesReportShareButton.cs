/*
 * Configures one share button from SocietiesReportShareState. The button is hidden when sharing is
 * not visible or the round id is not positive. Otherwise it is faded and blocked while that round
 * is pending or cooling down. Apply keeps no state of its own, so it can be re-run whenever the
 * share state changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 戰報詳情的一鍵分享按鈕：每場戰報上都有一顆，依「送出中 / 冷卻中」切換按鈕樣貌與可否點擊。
    /// 可用性判定綁定單場戰報（roundID），各按鈕獨立冷卻，逐筆分享不鎖整個清單。
    /// 配置完全依賴 prefab：未指派元件一律跳過。
    /// </summary>
    public static class SocietiesReportShareButton
    {
        private const float DisabledAlpha = 0.55f;  // 冷卻 / 送出中的按鈕整顆淡化

        private static string TxtShare => SocietiesReviewDefine.Localized("31954", "分享");

        /// <summary>
        /// 依單場戰報的分享狀態配置一顆分享按鈕。
        /// 不可見或戰報單號無效（&lt;= 0）時整顆隱藏；送出中 / 冷卻中則淡化且不可點。
        /// </summary>
        public static void Apply(GameObject root, Text label, int roundID)
        {
            if (root == null) return;

            bool visible = SocietiesReportShareState.Visible && roundID > 0;
            root.SetActive(visible);
            if (!visible) return;

            bool interactable = !SocietiesReportShareState.IsPending(roundID) && !SocietiesReportShareState.IsCoolingDown(roundID);
            // A CanvasGroup is added on the first call if missing and reused afterwards. With
            // blocksRaycasts off, clicks cannot reach anything under root, and the Button itself
            // is not touched.
            var group = root.GetComponent<CanvasGroup>();
            if (group == null) group = root.AddComponent<CanvasGroup>();
            group.alpha = interactable ? 1f : DisabledAlpha;
            group.blocksRaycasts = interactable;

            // The label is set only when the button is visible.
            if (label != null) label.text = TxtShare;
        }
    }
}
