/*
 * Holds the static catalog of tutorial handbook cards and resolves their text and media. Each card
 * has a title, subtitle, icon and ordered pages. Every text field pairs a localization message ID
 * with a fallback string, which GetText returns when the lookup yields null or empty. Cards are
 * stored by tutorial ID, while a separate ID array fixes the order used by GetAll and GetAllIds,
 * which TutorialCardReadData also reads. Media keys are base names; ResolveMediaKey appends the
 * current language's video suffix.
 */
using System.Collections.Generic;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 教學手冊卡片頁面資料。
    /// MediaKey 為基礎檔名，依語系載入時再加尾碼（<see cref="LocalizationMGR.CurrentVideoSuffix"/>）。
    /// </summary>
    public class TutorialCardPage
    {
        /// <summary>基礎檔名（不含語系尾碼），例如「tech_video_01_enemy」。</summary>
        public string   MediaKey;
        /// <summary>
        /// Localized head and body message IDs; FallbackHead and FallbackBody are used when their
        /// lookup returns nothing.
        /// </summary>
        public int      HeadMsgId;
        public int      BodyMsgId;
        public string   FallbackHead;
        public string   FallbackBody;
    }

    /// <summary>
    /// 教學手冊單張卡片靜態資料。
    /// </summary>
    public class TutorialCardInfo
    {
        /// <summary>
        /// TutorialId matches the key the card is stored under in _cards.
        /// </summary>
        public int    TutorialId;
        /// <summary>
        /// GroupId picks the group name through GetGroupName; Sort matches the card's position in
        /// _order.
        /// </summary>
        public int    GroupId;
        public int    Sort;
        public int    TitleMsgId;
        public int    SubtitleMsgId;
        public string IconKey;
        public string FallbackTitle;
        public string FallbackSubtitle;
        /// <summary>
        /// Pages are shown in array order: shield and barrier have two pages, interrupt has one.
        /// </summary>
        public TutorialCardPage[] Pages;
    }

    /// <summary>
    /// 教學手冊卡片靜態資料。
    ///
    /// 卡片文案 ID 從 6201 號開始，取不到文字時使用預設文字。
    /// </summary>
    public static class TutorialCardData
    {
        /// <summary>有教學卡的三種教學 ID。</summary>
        public const int TUTORIAL_SHIELD    = 1001;
        public const int TUTORIAL_BARRIER   = 1002;
        public const int TUTORIAL_INTERRUPT = 1003;
        /// <summary>教學狀態為完成時解鎖教學手冊。</summary>
        private const int TUTORIAL_STATUS_DONE = 0;

        /// <summary>「對弈基礎」卡群組。</summary>
        public const int GROUP_BATTLE_BASIC = 1;

        /// <summary>
        /// 教學影片基礎檔名。
        /// </summary>
        private const string MEDIA_SHIELD_P1    = "tech_video_01_enemy";
        private const string MEDIA_SHIELD_P2    = "tech_video_01_player";
        private const string MEDIA_BARRIER_P1   = "tech_video_02_enemy";
        private const string MEDIA_BARRIER_P2   = "tech_video_02_player";
        private const string MEDIA_INTERRUPT_P1 = "tech_video_03";

        /// <summary>舉盾、屏障、打斷的 icon 資源名。</summary>
        private const string ICON_SHIELD    = "001_shield";
        private const string ICON_BARRIER   = "001_barrier";
        private const string ICON_INTERRUPT = "001_break";

        #region LanguageData 編號

        /// <summary>
        /// Each card's IDs follow one pattern from its base 6201, 6211 or 6221: base is the title,
        /// base+1 the subtitle, then head and body pairs from base+2.
        /// </summary>
        private const int MSG_SHIELD_TITLE      = 6201;
        private const int MSG_SHIELD_SUBTITLE   = 6202;

        private const int MSG_SHIELD_P1_HEAD    = 6203;
        private const int MSG_SHIELD_P1_BODY    = 6204;
        private const int MSG_SHIELD_P2_HEAD    = 6205;
        private const int MSG_SHIELD_P2_BODY    = 6206;

        private const int MSG_BARRIER_TITLE     = 6211;
        private const int MSG_BARRIER_SUBTITLE  = 6212;

        private const int MSG_BARRIER_P1_HEAD   = 6213;
        private const int MSG_BARRIER_P1_BODY   = 6214;
        private const int MSG_BARRIER_P2_HEAD   = 6215;
        private const int MSG_BARRIER_P2_BODY   = 6216;

        private const int MSG_INTERRUPT_TITLE    = 6221;
        private const int MSG_INTERRUPT_SUBTITLE = 6222;

        private const int MSG_INTERRUPT_P1_HEAD = 6223;
        private const int MSG_INTERRUPT_P1_BODY = 6224;

        /// <summary>主介面「開始練習」按鈕文字。</summary>
        private const int MSG_MAIN_BUTTON       = 8412;
        /// <summary>閱讀頁標題「教學手冊」。</summary>
        private const int MSG_HANDBOOK_TITLE    = 8419;
        /// <summary>「對弈基礎」群組名稱。</summary>
        private const int MSG_GROUP_BATTLE_BASIC = 8420;

        #endregion

        /// <summary>
        /// Keyed by tutorial ID; Find and GetAll read from it, and nothing in this class changes it
        /// after initialization.
        /// </summary>
        private static readonly Dictionary<int, TutorialCardInfo> _cards =
            new Dictionary<int, TutorialCardInfo>
        {
            [TUTORIAL_SHIELD] = new TutorialCardInfo
            {
                TutorialId      = TUTORIAL_SHIELD,
                GroupId         = GROUP_BATTLE_BASIC,
                Sort            = 1,
                TitleMsgId      = MSG_SHIELD_TITLE,
                SubtitleMsgId   = MSG_SHIELD_SUBTITLE,
                IconKey         = ICON_SHIELD,
                FallbackTitle   = "施展舉盾",
                FallbackSubtitle= "吸收傷害的消耗型護盾",
                Pages           = new TutorialCardPage[]
                {
                    new TutorialCardPage
                    {
                        MediaKey     = MEDIA_SHIELD_P1,
                        HeadMsgId    = MSG_SHIELD_P1_HEAD,
                        BodyMsgId    = MSG_SHIELD_P1_BODY,
                        FallbackHead = "對手要放「炎爆術」了！",
                        FallbackBody = "看左上角，對手正在詠唱炎爆術，這是一記單發重擊。趁讀條還在跑，先舉起你的盾！",
                    },
                    new TutorialCardPage
                    {
                        MediaKey     = MEDIA_SHIELD_P2,
                        HeadMsgId    = MSG_SHIELD_P2_HEAD,
                        BodyMsgId    = MSG_SHIELD_P2_BODY,
                        FallbackHead = "舉盾會替你吃傷害",
                        FallbackBody = "施展舉盾後會得到「舉盾值」。攻擊先扣舉盾值，扣完前生命值不會少，打穿盾的部分才會落到生命值上。",
                    },
                },
            },
            [TUTORIAL_BARRIER] = new TutorialCardInfo
            {
                TutorialId      = TUTORIAL_BARRIER,
                GroupId         = GROUP_BATTLE_BASIC,
                Sort            = 2,
                TitleMsgId      = MSG_BARRIER_TITLE,
                SubtitleMsgId   = MSG_BARRIER_SUBTITLE,
                IconKey         = ICON_BARRIER,
                FallbackTitle   = "展開屏障",
                FallbackSubtitle= "擋下低於屏障值的每一下",
                Pages           = new TutorialCardPage[]
                {
                    new TutorialCardPage
                    {
                        MediaKey     = MEDIA_BARRIER_P1,
                        HeadMsgId    = MSG_BARRIER_P1_HEAD,
                        BodyMsgId    = MSG_BARRIER_P1_BODY,
                        FallbackHead = "對手要放「火焰連擊」了！",
                        FallbackBody = "看左上角，對手正在詠唱火焰連擊，這是一招多段攻擊，每一下都不重。趁讀條還在跑，準備好你的屏障！",
                    },
                    new TutorialCardPage
                    {
                        MediaKey     = MEDIA_BARRIER_P2,
                        HeadMsgId    = MSG_BARRIER_P2_HEAD,
                        BodyMsgId    = MSG_BARRIER_P2_BODY,
                        FallbackHead = "屏障是一道「門檻」",
                        FallbackBody = "只要每一下傷害低於屏障值，就會被完全抵消。多段連擊的每一段都很小，一段也打不進來！",
                    },
                },
            },
            [TUTORIAL_INTERRUPT] = new TutorialCardInfo
            {
                TutorialId      = TUTORIAL_INTERRUPT,
                GroupId         = GROUP_BATTLE_BASIC,
                Sort            = 3,
                TitleMsgId      = MSG_INTERRUPT_TITLE,
                SubtitleMsgId   = MSG_INTERRUPT_SUBTITLE,
                IconKey         = ICON_INTERRUPT,
                FallbackTitle   = "打斷對手施展",
                FallbackSubtitle= "在詠唱中拆掉對手的招",
                Pages           = new TutorialCardPage[]
                {
                    new TutorialCardPage
                    {
                        MediaKey     = MEDIA_INTERRUPT_P1,
                        HeadMsgId    = MSG_INTERRUPT_P1_HEAD,
                        BodyMsgId    = MSG_INTERRUPT_P1_BODY,
                        FallbackHead = "對手正在詠唱，趁現在！",
                        FallbackBody = "對手施展前有一段「詠唱」，左上角的讀條就是它。趁讀條跑完前，用帶有打斷值的異能打過去，那招就會落空！",
                    },
                },
            },
        };

        /// <summary>固定詳情頁順序。</summary>
        private static readonly int[] _order = new int[]
        {
            TUTORIAL_SHIELD,
            TUTORIAL_BARRIER,
            TUTORIAL_INTERRUPT,
        };

        /// <summary>教學手冊是否解鎖（教學已完成）。</summary>
        public static bool IsHandbookUnlocked()
        {
            // Unlocked only when TutorialStatus equals 0; any other status keeps the handbook
            // locked.
            return Singleton<UserEditorHandler>.Inst.TutorialStatus == TUTORIAL_STATUS_DONE;
        }

        /// <summary>主介面「開始練習」按鈕文字。</summary>
        public static string GetMainButtonText()
        {
            return GetText(MSG_MAIN_BUTTON, "開始練習");
        }

        /// <summary>閱讀頁標題「教學手冊」。</summary>
        public static string GetHandbookTitle()
        {
            return GetText(MSG_HANDBOOK_TITLE, "教學手冊");
        }

        /// <summary>群組名稱；未知群組回傳空字串。</summary>
        public static string GetGroupName(int groupId)
        {
            // GROUP_BATTLE_BASIC is the only group with a name.
            if (groupId == GROUP_BATTLE_BASIC) return GetText(MSG_GROUP_BATTLE_BASIC, "對弈基礎");
            return string.Empty;
        }

        public static TutorialCardInfo Find(int tutorialId)
        {
            // Returns null for an unknown ID, so callers must check the result.
            return _cards.TryGetValue(tutorialId, out TutorialCardInfo info) ? info : null;
        }

        /// <summary>依固定順序回傳全部卡片。</summary>
        public static List<TutorialCardInfo> GetAll()
        {
            // IDs in _order with no card entry are skipped, so the list can be shorter than
            // _order.
            var result = new List<TutorialCardInfo>(_order.Length);
            for (int i = 0; i < _order.Length; i++)
            {
                if (_cards.TryGetValue(_order[i], out TutorialCardInfo info))
                    result.Add(info);
            }
            return result;
        }

        /// <summary>固定順序之教學 ID（閱讀頁上下頁導覽）。</summary>
        public static IReadOnlyList<int> GetAllIds() => _order;

        /// <summary>
        /// 教學影片基礎檔名加上目前語系的影片尾碼。
        /// </summary>
        public static string ResolveMediaKey(string baseKey)
        {
            // A null or empty base gives an empty string with no suffix.
            if (string.IsNullOrEmpty(baseKey)) return string.Empty;
            // Example: tech_video_01_enemy plus the current suffix; if the suffix is empty, the
            // base name comes back unchanged.
            return baseKey + LocalizationMGR.Inst.CurrentVideoSuffix;
        }

        public static string GetText(int msgId, string fallback)
        {
            // The message ID is looked up as its decimal string, for example "6201".
            string text = LocalizationMGR.Inst.GetLocalizedString(msgId.ToString());
            // An empty translation counts as missing, so the fallback also covers blank entries.
            return string.IsNullOrEmpty(text) ? fallback : text;
        }
    }
}
