/*
 * Supplies each user-facing academy string as a property that calls Utility.FallbackText.Get with
 * a string-table key plus traditional Chinese, simplified Chinese and English text. Properties
 * call Get on every access and cache nothing. Some entries pass a null key instead of a table key.
 * A few compose other strings, such as the owned/total label and the rich-text retry hint.
 */
namespace Lobby
{
    /// <summary>
    /// 學院資訊對外文案（字串表 key 與三語後備文字）。
    /// </summary>
    public static class AcademyText
    {
        public static string Title => Utility.FallbackText.Get("14001", "學院資訊", "学院资讯", "Academy Info");

        public static string NickCaption => Utility.FallbackText.Get("14002", "學院暱稱", "学院昵称", "Academy Nickname");
        public static string CardTitle => Utility.FallbackText.Get("14003", "學院名片", "学院名片", "Academy Identity");
        public static string ChangeAvatar => Utility.FallbackText.Get("14004", "更換頭像", "更换头像", "Change Avatar");

        /// <summary>公開個人紀錄設定的標題。</summary>
        public static string PrivacyTitle => Utility.FallbackText.Get("14005", "公開個人紀錄", "公开个人记录", "Public Records");

        /// <summary>
        /// Labels for the fields of one AcademyRecord: wins, total games, best streak, score and
        /// highest score.
        /// </summary>
        public static string MatchRecord => Utility.FallbackText.Get("14009", "對戰紀錄", "对战记录", "Battle Records");
        public static string Wins => Utility.FallbackText.Get("14010", "勝場數", "胜场数", "Wins");
        public static string TotalGames => Utility.FallbackText.Get("14011", "總場數", "总场数", "Total Games");
        public static string BestStreak => Utility.FallbackText.Get("14012", "最高連勝數", "最高连胜数", "Best Win Streak");
        public static string Score => Utility.FallbackText.Get("14013", "對戰積分", "对战积分", "Battle Score");
        public static string ScoreMax => Utility.FallbackText.Get("14014", "最高積分", "最高积分", "Highest Score");

        public static string StoryProgress => Utility.FallbackText.Get("14015", "劇情進度", "剧情进度", "Story Progress");
        /// <summary>
        /// Fills the term number into the {0} of whichever text Get returns; for example, 3 gives
        /// Semester 3 in English.
        /// </summary>
        public static string Semester(int term) => string.Format(Utility.FallbackText.Get("14016", "第 {0} 學期", "第 {0} 学期", "Semester {0}"), term);
        public static string NotCleared => Utility.FallbackText.Get("14017", "尚未通關", "尚未通关", "Not Cleared");

        public static string ClubBoss => Utility.FallbackText.Get("14018", "社團 BOSS 戰", "社团 BOSS 战", "Club BOSS Battles");       // 區塊標題
        public static string DayBoss => Utility.FallbackText.Get("14019", "日王", "日王", "Daily BOSS");
        public static string WeekBoss => Utility.FallbackText.Get("14020", "週王", "周王", "Weekly BOSS");
        public static string BestDamage => Utility.FallbackText.Get("14021", "個人最高傷害", "个人最高伤害", "Personal Best Damage");
        /// <summary>全服最高傷害。</summary>
        public static string WorldDamage => Utility.FallbackText.Get("14040", "全服最高傷害", "全服最高伤害", "Server Best Damage");
        public static string NotChallenged => Utility.FallbackText.Get("14022", "未挑戰", "未挑战", "Not Challenged");

        public static string Collection => Utility.FallbackText.Get("14023", "收藏項目", "收藏项目", "Collection");

        /// <summary>分頁計數標籤「已擁有 / 總數」。</summary>
        public static string OwnedTotal => $"{Owned} / {Total}";
        /// <summary>
        /// OwnedTotal joins these two labels, not counts, giving Owned / Total in English.
        /// </summary>
        public static string Owned => Utility.FallbackText.Get("14041", "已擁有", "已拥有", "Owned");
        public static string Total => Utility.FallbackText.Get("14042", "總數", "总数", "Total");

        /// <summary>分頁未開放時的標示。</summary>
        public static string ComingSoon => Utility.FallbackText.Get("14032", "即將開放", "即将开放", "Coming Soon");
        /// <summary>類目全數收集時的標示。</summary>
        public static string Complete => Utility.FallbackText.Get("14033", "全收集", "全收集", "COMPLETE");

        /// <summary>
        /// 收藏分頁的顯示名；未知類型原樣回傳。
        /// </summary>
        public static string CollectionName(string type)
        {
            // The cases are literals equal to the AcademyInfoDefine collection keys. A key added
            // there without a matching case here is shown as the raw key.
            switch (type)
            {
                case "Character":
                    return Utility.FallbackText.Get("14025", "角色", "角色", "Characters");
                case "Skin":
                    return Utility.FallbackText.Get("14026", "外觀", "外观", "Skins");
                case "Skill":
                    return Utility.FallbackText.Get("14027", "技能", "技能", "Skills");
                case "Emoji":
                    return Utility.FallbackText.Get("14028", "貼圖", "贴图", "Emotes");
                case "VictoryPose":
                    return Utility.FallbackText.Get("14029", "勝利動作", "胜利动作", "Victory Poses");
                case "Title":
                    return Utility.FallbackText.Get("14030", "稱號", "称号", "Titles");
                case "MatchEffect":
                    return Utility.FallbackText.Get("14031", "配對特效", "配对特效", "Match Effects");
                default:
                    return type;
            }
        }

        /// <summary>隱藏態訊息（對方隱藏／本人未公開）。</summary>
        public static string TargetHidden => Utility.FallbackText.Get("14034", "對方已隱藏個人紀錄", "对方已隐藏个人记录", "This player has hidden their records.");
        public static string SelfHidden => Utility.FallbackText.Get("14039", "個人紀錄未公開", "个人记录未公开", "Your records are not public.");
        public static string Copied => Utility.FallbackText.Get("14036", "已複製 ID", "已复制 ID", "ID copied");
        /// <summary>
        /// Generic message shown when loading fails.
        /// </summary>
        public static string LoadFailed => Utility.FallbackText.Get("14037", "資料讀取失敗，請稍後再試", "资料读取失败，请稍后再试", "Failed to load. Please try again later.");

        /// <summary>分段讀取中／讀取失敗文案。</summary>
        public static string SectionLoading => Utility.FallbackText.Get("32192", "讀取中…", "加载中…", "Loading…");
        /// <summary>
        /// Puts a dash before the retry hint, which sits in a size-30 tag; the tag only takes
        /// effect in a text component with rich text enabled.
        /// </summary>
        public static string SectionFailed => "—  <size=30>" + Utility.FallbackText.Get(null, "點擊重試", "点击重试", "Tap to retry") + "</size>";
        public static string ToggleFailed => Utility.FallbackText.Get("14038", "設定失敗，請稍後再試", "设定失败，请稍后再试", "Failed to update. Please try again later.");

        /// <summary>稱號分頁的裝備狀態標籤。</summary>
        public static string TitleEquipped => Utility.FallbackText.Get(null, "裝備中", "装备中", "Equipped");
        /// <summary>
        /// Like TitleEquipped, these pass a null key rather than a string-table key.
        /// </summary>
        public static string TitleNotOwned => Utility.FallbackText.Get(null, "未擁有", "未拥有", "Not Owned");
        public static string TitleNotOwnedTip => Utility.FallbackText.Get(null, "尚未擁有此稱號", "尚未拥有此称号", "You don't own this title yet.");
    }
}
