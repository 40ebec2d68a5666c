/*
 * Shared constants and text builders for the theme mini-game screens: the prefab address for each
 * type, star strings, result titles, button labels, and the title and subtitle lines. Each display
 * text comes from ThemeSeasonEvents.Msg, called with a numeric id and a default string. The host
 * calls PrefabAddress to choose which prefab to load, and SubTitleText reads a session's attempt,
 * best stars and first-clear coin.
 */
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 主題活動小遊戲超參數與 Prefab 路徑。
    /// </summary>
    public static class ThemeMiniGameDefine
    {
        /// <summary>每一款小遊戲預期公開的關卡數。</summary>
        public const int LevelCount = 15;

        /// <summary>通關結果顯示秒數。</summary>
        public const float ClearResultDelay = 0.9f;

        /// <summary>失敗結果顯示秒數。</summary>
        public const float FailResultDelay = 1.3f;

        /// <summary>
        /// Name of the child node under each button whose Text component SetButtonLabel rewrites.
        /// </summary>
        private const string BUTTON_LABEL_NODE = "txt_Label";

        /// <summary>依款式取得小遊戲 Prefab 定址資訊。</summary>
        public static string PrefabAddress(ThemeMiniGameType type)
        {
            // The address is built from the enum name, so type Unknown would give
            // "Cav_ThemeUnknown.prefab"; the host rejects Unknown before calling this.
            return string.Format("Cav_Theme{0}.prefab", type);
        }

        /// <summary>星數顯示文字。</summary>
        public static string StarText(int stars)
        {
            // Clamping keeps the index inside the four entries of _starTexts: 5 gives "★★★" and -2
            // gives "☆☆☆".
            return _starTexts[Mathf.Clamp(stars, 0, 3)];
        }

        /// <summary>失敗結算標題。</summary>
        public static string FailText => ThemeSeasonEvents.Msg(41139, "失敗");

        /// <summary>通關結算標題。</summary>
        public static string ClearText => ThemeSeasonEvents.Msg(40109, "過關！");

        public static void ApplySkeletonButtonText(GameObject retry, GameObject quit, GameObject back)
        {
            // Any of the three buttons may be null, because SetButtonLabel skips null objects.
            SetButtonLabel(retry, ThemeSeasonEvents.Msg(40022, "重來"));
            SetButtonLabel(quit, ThemeSeasonEvents.Msg(40023, "放棄"));
            SetButtonLabel(back, ThemeSeasonEvents.Msg(40047, "返回"));
        }

        public static void SetButtonLabel(GameObject button, string text)
        {
            if (button == null)
            {
                return;
            }

            // Transform.Find with a plain name searches only the button's direct children.
            Transform label = button.transform.Find(BUTTON_LABEL_NODE);
            var labelText = label != null ? label.GetComponent<UnityEngine.UI.Text>() : null;
            // A missing label node or a missing Text component leaves the button unchanged and
            // raises no error.
            if (labelText != null)
            {
                labelText.text = text;
            }
        }

        /// <summary>關卡標題。</summary>
        public static string TitleText(int level, string title)
        {
            return string.Format(
                ThemeSeasonEvents.Msg(40002, "第 {0} 關「{1}」"), level, title);
        }

        /// <summary>每次挑戰顯示的第幾次挑戰。</summary>
        public static string AttemptText(int attempt)
        {
            return string.Format(
                ThemeSeasonEvents.Msg(41120, "第 {0} 次挑戰"), attempt);
        }

        /// <summary>關卡副標題。已有星數時顯示目前星數，否則顯示首通獎勵。</summary>
        public static string SubTitleText(ThemeMiniGameSession session)
        {
            string attempt = AttemptText(session.Attempt);
            // Best stars take priority over the first-clear reward. The default template uses
            // placeholder {1}, so it shows the star text passed as the second argument. With
            // Attempt 3 and BestStars 2 the defaults give "第 3 次挑戰｜目前 ★★☆".
            if (session.BestStars > 0)
            {
                return attempt + "｜" + string.Format(
                    ThemeSeasonEvents.Msg(41121, "目前 {1}"), session.Attempt, StarText(session.BestStars));
            }
            // Reached only when there are no stars yet. With no positive coin either, only the
            // attempt text is returned.
            if (session.FirstClearCoin > 0)
            {
                return attempt + "｜" + string.Format(
                    ThemeSeasonEvents.Msg(41122, "首通 +{0}"), session.FirstClearCoin);
            }
            return attempt;
        }

        /// <summary>
        /// The index equals the number of filled stars, from 0 to 3.
        /// </summary>
        private static readonly string[] _starTexts =
        {
            "☆☆☆",
            "★☆☆",
            "★★☆",
            "★★★"
        };
    }
}
