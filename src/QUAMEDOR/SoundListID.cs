/*
 * Holds the string keys for QUAMEDOR background music, sound effects and UI sounds, grouped into
 * nested classes by kind. Each member is a const, so its value is copied into calling code at
 * compile time.
 */
#nullable enable
using UnityEngine;

namespace QUAMEDOR
{
    /// <summary>
    /// Shares its name with Lobby.SoundListID, so code that imports both namespaces must qualify
    /// which one it means. The BGM keys differ between the two classes: "Game" here and "Lobby"
    /// there.
    /// </summary>
    public static class SoundListID
    {
        /// <summary>
        /// QUAMEDOR UI 與 QUAMEDOR 本地訊息使用的 BGM
        /// </summary>
        public class Music
        {
            public const string BGM = "Game";
            public const string Transition = "Transition";
            public const string Result = "Result";
            public const string Loading = "Loading";
            /// <summary>
            /// The identifier and the value differ here: the string passed on is store_BGM, not
            /// Store.
            /// </summary>
            public const string Store = "store_BGM";
            public const string SetNickname = "SetNickname";
            public const string NewTutorial = "NewTutorial";
        }

        /// <summary>
        /// QUAMEDOR UI 與 QUAMEDOR 本地訊息使用的 SFX
        /// </summary>
        public class SFX
        {
            // --- Common ---
            public const string ingame_transition = "ingame_transition";
            public const string clear_up = "clear_up";
            public const string appear = "appear";
            public const string appear02 = "appear02";
            public const string attack01 = "attack01";
            public const string attack02 = "attack02";
            public const string button = "button";
            public const string cancel_button = "cancel_button";
            public const string countdown = "countdown";
            public const string countdown_over = "countdown_over";
            public const string eyes = "eyes";
            public const string level_up = "level_up";
            public const string level_down = "level_down";
            public const string line_up = "line_up";
            public const string line_up02 = "line_up02";
            /// <summary>
            /// A C# identifier cannot start with a digit, so the name is countdown30s while the
            /// value keeps its leading 30s.
            /// </summary>
            public const string countdown30s = "30s_countdown";
            public const string counterAttack = "counter_attack";
            public const string victory_character_levelup = "victory_character_levelup";
            public const string victory_class_levelup = "victory_class_levelup";
            public const string victory_degrade = "victory_degrade";
            /// <summary>
            /// Receive and Reward carry the same values as the matching keys in
            /// Lobby.SoundListID.SFX, so either class yields the same string.
            /// </summary>
            public const string Receive = "Receive"; // 收到道具
            public const string Reward = "Reward"; // 獲得道具
            /// <summary>
            /// Runs here and runs further down both hold the value runs. C# names are
            /// case-sensitive, so the two members coexist and resolve to the same string.
            /// </summary>
            public const string Runs = "runs"; // 奔跑素材音訊
            public const string Run = "run"; // 奔跑音訊
            public const string select_player = "select_player"; // 步驟畫面選擇玩家
            public const string fire_ambience = "fire_ambience"; // 火焰環境音
            public const string click_dialog = "click_dialog"; // 點擊劇情對話框
            public const string Aim_Caution = "Aim_Caution"; // 瞄準警告
            public const string banner = "banner"; // 大絕招過場
            public const string result = "result"; // 過場
            public const string shield_broken = "shield_broken"; //盾牌啟動破盾
            public const string shield_generate = "shield_generate"; //盾牌啟動
            public const string dissociation = "dissociation"; //解離
            public const string runs = "runs"; //衝刺隊伍(自傷使用)
            public const string get_rewards = "get_rewards"; //領取獎勵 區分 USP SP
        }

        /// <summary>
        /// QUAMEDOR UI 與 QUAMEDOR 本地訊息使用的 UI SFX
        /// </summary>
        public class UI
        {
            public const string ChipSelect = "ChipSelect"; // 技能晶片選擇
            /// <summary>
            /// Reels has the same value as Lobby.SoundListID.UI.Reels.
            /// </summary>
            public const string Reels = "Reels"; // 轉輪拉動音效
        }
    }
}
