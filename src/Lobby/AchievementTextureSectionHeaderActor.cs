/*
 * Shows the divider between the obtained and not-obtained sticker sections. ConfigureCell(true)
 * shows the title card image and hides the text; false does the reverse and fills in the localized
 * text. Both paths then size the line to start just past the title and end at the fixed right edge
 * of 1031. The card path sizes first with the current sprite and, once the localization asset
 * table is ready, loads the localized sprite, applies its native size and sizes the line again.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 類型4（圖樣）頁面的「已達成 / 未達成」分隔橫列。
    /// 單體 Prefab，已達成時顯示標題卡（sprite），未達成時顯示本地化文字；
    /// 分隔線依標題寬度自動縮短（從右往左縮）。
    /// </summary>
    public class AchievementTextureSectionHeaderActor : MonoBehaviour
    {
        public Text txt_Title;
        public Image img_TitleCard;

        [Tooltip("標題右側的分隔線（RectTransform，父層為 HoriztonalFrame）")]
        public RectTransform img_Line;

        public const string CardKeyCollected = "03_ui_home_txt_collection_outline_0042";

        // 標題卡 sprite 由標題本體透過本地化 table 取得（Language Asset 欄位值）

        // 版面基準（设计稿 / 参考图，1080 寬）：
        // 左端 50、分隔線右端 1031
        private const float TitleLeft = 50f;          // N/A 文字的左邊界
        private const float CardLeft = 53f;           // 標題卡立繪的左邊界
        private const float LineRight = 1031f;        // 两行分隔線共用的右端
        private const float LineGap = 6f;             // 分隔線與 N/A 文字的間距
        private const float CardLineGap = 4f;         // 分隔線與標題卡的間距

        private static string TxtNotObtained
        {
            get { return MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("8160"); }
        }

        /// <summary>
        /// 依「該頁簽是否有已達成項目」切換顯示，並以標題寬度定出分隔線長度。
        /// （同一時間無論套用幾次都是同一顆 Image 的 sprite 設定，不會錯位）
        /// </summary>
        public void ConfigureCell(bool owned)
        {
            // The text's active state differs from the wanted !owned exactly when activeSelf
            // equals owned, so this toggles only on a change.
            if (txt_Title != null && txt_Title.gameObject.activeSelf == owned)
                txt_Title.gameObject.SetActive(!owned);
            if (img_TitleCard != null && img_TitleCard.gameObject.activeSelf != owned)
                img_TitleCard.gameObject.SetActive(owned);

            if (owned)
            {
                ApplyTitleCard();
            }
            else if (txt_Title != null)
            {
                // 未簽署語系先不蓋掉 Prefab 的預設文字，避免閃爍
                string local = TxtNotObtained;
                if (!string.IsNullOrEmpty(local))
                    txt_Title.text = local;
                // Example: preferred width 200 gives a left edge of 50 + 200 + 6 = 256, so the
                // line becomes 1031 - 256 = 775 wide.
                FitLine(TitleLeft + txt_Title.preferredWidth + LineGap);
            }
        }

        // 先以 Prefab 原圖定出分隔線，語系資源表就緒後再非同步換成語系版
        private void ApplyTitleCard()
        {
            if (img_TitleCard == null)
                return;

            FitLine(CardLeft + img_TitleCard.rectTransform.sizeDelta.x + CardLineGap);

            // With the table not ready the prefab sprite stays; nothing here retries later.
            if (!MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.IsAssetTableReady)
                return;

            var card = img_TitleCard;
            MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedAssetAsync<Sprite>(CardKeyCollected, sprite =>
            {
                if (card == null || sprite == null)
                    return;
                card.sprite = sprite;
                card.SetNativeSize();
                // Refitting only while the card is active keeps a late callback from overwriting
                // the line after a switch to the text layout.
                if (card.gameObject.activeSelf)
                    FitLine(CardLeft + card.rectTransform.sizeDelta.x + CardLineGap);
            });
        }

        /// <summary>
        /// Only the width changes and the height is kept; Mathf.Max clamps the width to 0 when the
        /// left edge passes 1031.
        /// </summary>
        private void FitLine(float left)
        {
            if (img_Line == null)
                return;

            img_Line.sizeDelta = new Vector2(
                Mathf.Max(0f, LineRight - left),
                img_Line.sizeDelta.y);
        }
    }
}
