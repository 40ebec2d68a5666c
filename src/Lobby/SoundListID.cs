#nullable enable
namespace Lobby
{
    /// <summary>
    /// Same class name as QUAMEDOR.SoundListID. Qualify it when both namespaces are in scope.
    /// </summary>
    public static class SoundListID
    {
        /// <summary>
        /// 大廳使用的 BGM
        /// </summary>
        public class Music
        {
            public const string BGM = "Lobby";
            /// <summary>
            /// Keys do not follow member names: "GachaBGM", "story_BGM", "Club_BGM".
            /// </summary>
            public const string Gacha = "GachaBGM";
            public const string Login = "Login";
            public const string RankingMatch = "RankingMatch";
            public const string GetCharacter = "GetCharacter";
            public const string MainStory = "story_BGM";
            public const string CharacterStory = "character_story_BGM";
            public const string Societies = "Club_BGM";
        }

        /// <summary>
        /// 大廳使用的 SFX
        /// </summary>
        public class SFX
        {
            /// <summary>
            /// Same values as the Receive and Reward members in QUAMEDOR's SFX.
            /// </summary>
            public const string Receive = "Receive"; // 收到道具
            public const string Reward = "Reward"; // 獲得道具
            /// <summary>
            /// The key is lowercase "stamp".
            /// </summary>
            public const string Stamp = "stamp";
        }

        /// <summary>
        /// 大廳使用的 UI SFX
        /// </summary>
        public class UI
        {
            public const string GameEnter = "GameEnter";
            public const string Reels = "Reels"; // 轉輪拉動音效
            public const string BattleButton = "BattleButton";
        }
    }
}
