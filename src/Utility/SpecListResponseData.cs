using System;

namespace Utility
{
    /// <summary>
    /// SpecListResponseData
    /// </summary>
    public class SpecListResponseData : ResponseData
    {
        /// <summary>
        /// 規格表數據
        /// </summary>
        public SpecListData c;

        /// <summary>
        /// 規格表數據
        /// </summary>
        [Serializable]
        public class SpecListData
        {
            /// <summary>
            /// 技能
            /// </summary>
            public string Skills;
            /// <summary>
            /// 技能升級
            /// </summary>
            public string SkillUpLvs;
            /// <summary>
            /// 技能Buff
            /// </summary>
            public string Buffs;
            /// <summary>
            /// 角色
            /// </summary>
            public string Characters;
            /// <summary>
            /// 角色升級
            /// </summary>
            public string CharactersLvs;
            /// <summary>
            /// 場景
            /// </summary>
            public string Scenes;
            /// <summary>
            /// 原作短文
            /// </summary>
            public string Storys;
            /// <summary>
            /// 怪物
            /// </summary>
            public string Monsters;
            /// <summary>
            /// 文案
            /// </summary>
            public string Messages;
            /// <summary>
            /// 道具
            /// </summary>
            public string Items;
            /// <summary>
            /// 角色帳號升级
            /// </summary>
            public string AccountUpLvs;
            /// <summary>
            /// 賞品
            /// </summary>
            public string Prizes;
            /// <summary>
            /// 角色造型
            /// </summary>
            public string Skins;
            /// <summary>
            /// 成就
            /// </summary>
            public string Achievements;
            /// <summary>
            /// 關閉語言
            /// </summary>
            public string DisableLanguage;
            /// <summary>
            /// 圖示
            /// </summary>
            public string Icon;
            /// <summary>
            /// 角色轉換
            /// </summary>
            public string GachaExchange;
            /// <summary>
            /// 英雄競技場
            /// </summary>
            public string Ranks;
            /// <summary>
            /// 任務
            /// </summary>
            public string Missions;
            /// <summary>
            /// 任務經驗
            /// </summary>
            public string MissionExps;
            /// <summary>
            /// 商店
            /// </summary>
            public string Stores;
            /// <summary>
            /// 評鑑
            /// </summary>
            public string Scores;
            /// <summary>
            /// 週卡
            /// </summary>
            public string WeeklyCards;
            /// <summary>
            /// 月卡
            /// </summary>
            public string MonthlyCards;
            /// <summary>
            /// 通行證
            /// </summary>
            public string PassTickets;
            /// <summary>
            /// 角色個性技能抽卡
            /// </summary>
            public string SkillsDraws;
            /// <summary>
            /// 關卡 - 主線劇情
            /// </summary>
            public string ChapterMains;
            /// <summary>
            /// 關卡- PVE角色戰鬥
            /// </summary>
            public string ChapterCharacters;
            /// <summary>
            /// 任務-每日派遣角色
            /// </summary>
            public string Boards;
            /// <summary>
            /// 卡片
            /// </summary>
            public string Cards;
            /// <summary>
            /// 版本
            /// </summary>
            public string CharactersVersion;
            /// <summary>
            /// 神緣 => Keys改名 ClubSetting
            /// </summary>
            public string ClubSetting;
            /// <summary>
            /// 神緣 => Keys
            /// </summary>
            public string KeySetting;
            /// <summary>
            /// 神緣 => ClubUpLvs
            /// </summary>
            public string ClubUpLvs;
            /// <summary>
            /// 神緣 => ClubDayBosses
            /// </summary>
            public string ClubDayBosses;
            /// <summary>
            /// 神緣 => ClubWeekBosses
            /// </summary>
            public string ClubWeekBosses;
            /// <summary>
            /// 神緣 => ClubPrizes
            /// </summary>
            public string ClubPrizes;
            /// <summary>
            /// 神緣 => ClubPlanUpLvs
            /// </summary>
            public string ClubPlanUpLvs;
            /// <summary>
            /// 神緣 => ClubRaceNpcs
            /// </summary>
            public string ClubRaceNpcs;
            /// <summary>
            /// 賽季 => Seasons
            /// </summary>
            public string Seasons;
            /// <summary>
            /// 賽季 => SeasonEvents
            /// </summary>
            public string SeasonEvents;
            /// <summary>
            /// 賽季 => SeasonMissions
            /// </summary>
            public string SeasonMissions;
            /// <summary>
            /// 小遊戲 => MiniGameLevels
            /// </summary>
            public string MiniGameLevels;

            /// <summary>
            /// 返回神緣Keys(正式服為Keys測試服為ClubSetting→最後統一名稱改為Keys,但原本是ClubSetting)
            /// </summary>
            /// <returns></returns>
            public string GetKeySetting()
            {
                // A null or empty KeySetting falls back to ClubSetting, so either server field
                // name works. For example, KeySetting null with ClubSetting set returns
                // ClubSetting.
                if (string.IsNullOrEmpty(KeySetting))
                {
                    return ClubSetting;
                }

                // A non-empty KeySetting always wins, even when ClubSetting is also filled.
                return KeySetting;
            }
        }
    }
}
