/*
 * Holds the academy protocol constants: record type values, section keys, and collection category
 * keys with their display order. It also holds the rule that decides which collection categories
 * are shown.
 */
namespace Lobby
{
    /// <summary>
    /// 學院資訊協議常數。
    /// </summary>
    public static class AcademyInfoDefine
    {
        /// <summary>一般對戰的紀錄 Type 值。</summary>
        public const int RecordDuel = 0;
        /// <summary>眾生對戰的紀錄 Type 值。</summary>
        public const int RecordGroup = 5;

        public const int StreakUnknown = -1;

        /// <summary>
        /// This can name constants declared further down because they are compile-time constants.
        /// </summary>
        public static readonly string[] CollectionOrder =
        {
            CollectionCharacter, CollectionSkin, CollectionSkill, CollectionEmoji, CollectionVictoryPose, CollectionTitle, CollectionMatchEffect
        };

        /// <summary>
        /// 為 true 時一併顯示尚未開放的勝利動作／配對特效類目。
        /// </summary>
        public static readonly bool TestingCollectionsEnabled = false;

        /// <summary>
        /// 各自送達的次段落；FailedSections 會填入這些 key 的子集。
        /// </summary>
        public const string SectionBattles = "Battles";
        public const string SectionStory = "Story";
        public const string SectionBosses = "Bosses";
        public const string SectionCollections = "Collections";

        public static readonly string[] SectionOrder =
        {
            SectionBattles, SectionStory, SectionBosses, SectionCollections
        };

        /// <summary>
        /// 收藏類目（順序見 CollectionOrder）。
        /// </summary>
        public const string CollectionCharacter = "Character";
        public const string CollectionSkin = "Skin";
        public const string CollectionSkill = "Skill";
        public const string CollectionEmoji = "Emoji";
        public const string CollectionVictoryPose = "VictoryPose";
        public const string CollectionTitle = "Title";
        public const string CollectionMatchEffect = "MatchEffect";

        /// <summary>
        /// 收藏類目是否顯示：稱號依 AcademyTitle.Enabled；勝利動作／配對特效只在測試開關下顯示。
        /// </summary>
        public static bool IsCollectionVisible(string type)
        {
            // Title is checked first, so the testing switch never forces titles on.
            if (type == CollectionTitle) return AcademyTitle.Enabled;
            if (TestingCollectionsEnabled) return true;
            // Example: Skill, or any unknown key, is shown; VictoryPose and MatchEffect stay
            // hidden while the testing switch is false.
            return type != CollectionVictoryPose && type != CollectionMatchEffect;
        }
    }
}
