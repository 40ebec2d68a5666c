/*
 * Builds the "table"/"init" message that starts the tutorial battle locally, and resets the shared
 * TutorialData singleton so it matches what the message reports. Simulation first stores both
 * skill lists and both HP values in TutorialData. It then calls UserData and EnemyData, which read
 * those lists back, so the stores have to come first. Each player builder also clears its own
 * side's grid and power and shield values before copying them into its player object. The SpacConf
 * section is filled from fixed values returned by the private helpers in the override region.
 */
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Utility.Localization;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

namespace Utility
{
    /// <summary>
    /// Stateless builder: every input either comes in through Simulation's parameters or is read
    /// from the TutorialData, CacheData, CharacterTable and LocalizationMGR singletons.
    /// </summary>
    public class TutorialSimulationTableInit
    {
        /// <summary>
        /// Returns a new JObject each call and overwrites the tutorial state each time, so calling
        /// it again restarts both sides from the given HP and skill lists.
        /// </summary>
        public JObject Simulation(List<int> userSkillList, List<int> enemySkillList, int userHP, int userCharacterID, int userCharacterSkinID, int enemyHP, int enemyCharacterID, int enemyCharacterSkinID)
        {
            // These stores must run before UserData and EnemyData below, because those methods
            // iterate TutorialData.Inst.UserSkillList and EnemySkillList, not the parameters.
            TutorialData.Inst.UserSkillList = userSkillList;
            TutorialData.Inst.EnemySkillList = enemySkillList;
            // Max and current HP get the same value, so both sides start at full health; for
            // example, userHP 500 gives UserHPMax 500 and UserHP 500.
            TutorialData.Inst.UserHPMax = userHP;
            TutorialData.Inst.UserHP = userHP;
            TutorialData.Inst.EnemyHPMax = enemyHP;
            TutorialData.Inst.EnemyHP = enemyHP;

            // Current UTC time in Unix milliseconds, sent as Timeup next to a fixed TimeDuration
            // of 20000 and a RoundID of -1.
            long time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The order matters: the user is added first and sits at index 0 of Players, and the
            // enemy is at index 1.
            JArray players = new JArray();
            players.Add(UserData(userCharacterID, userCharacterSkinID));
            players.Add(EnemyData(enemyCharacterID, enemyCharacterSkinID));

            JObject spacConfig = new JObject();
            spacConfig["SkillConf"] = "";
            spacConfig["BuffConf"] = BuffConf();
            spacConfig["WattingDropDuration"] = WattingDropDuration();
            spacConfig["SettingAntiBreakConfig"] = SettingAntiBreakConfig();
            spacConfig["SettingInterruptionConfig"] = SettingInterruptionConfig();
            spacConfig["SettingLineConfig"] = SettingLineConfig();

            JObject json = new JObject
            {
                ["t"] = "table",
                ["m"] = "init",
                ["RoundID"] = -1,
                ["Timeup"] = time,
                ["TimeDuration"] = 20000,
                ["StartTime"] = 0,
                ["Players"] = players,
                ["SpacConf"] = spacConfig,
            };

            return json;
        }

        /// <summary>
        /// Each skill becomes a pair of [skillID, shared SkillLevel]; for example, skills {101,
        /// 102} with SkillLevel 3 give [[101,3],[102,3]]. If CharacterTable has no entry for id,
        /// SkillIDs is sent as an empty array.
        /// </summary>
        private JObject UserData(int id, int skinID)
        {
            // Always sent empty, because a new table has no skills waiting to be released.
            JArray waittingRelease = new JArray();
            JArray skillIDsList = new JArray();
            if (CharacterTable.Inst.FindDataByID(id) != null)
            {
                foreach (var item in TutorialData.Inst.UserSkillList)
                {
                    skillIDsList.Add(new JArray { item, TutorialData.Inst.SkillLevel, });
                }
            }

            //清空棋盤
            for (int i = 0; i < TutorialData.Inst.UserGrid.GetLength(0); i++)
            {
                for (int j = 0; j < TutorialData.Inst.UserGrid.GetLength(1); j++)
                {
                    // Each cell gets its own new object, so later edits to one cell don't affect
                    // another; SkillID -1 is the cleared value.
                    TutorialData.Inst.UserGrid[i, j] = new();
                    TutorialData.Inst.UserGrid[i, j].SkillID = -1;
                }
            }

            // These resets have to happen before the JObject below reads them, so the payload
            // reports power level 1, power percent 0, shield 0 and a temporary shield of -1.
            TutorialData.Inst.UserPowerLevel = 1;
            TutorialData.Inst.UserPowerPercent = 0;
            TutorialData.Inst.UserShield = 0;
            TutorialData.Inst.UserTmpShield = -1;

            // Identity fields come from the cached self info, while rank, level and card ID are
            // fixed. The nickname is the localized string for key "100100", not the account name.
            return new JObject
            {
                ["CharacterID"] = id,
                ["CharacterRank"] = 1,
                ["CharacterLv"] = 1,
                ["CharacterSkinID"] = skinID,
                ["CharacterCardID"] = 900101,
                ["PlayerID"] = CacheData.Inst.SelfInfo.ID,
                ["Account"] = CacheData.Inst.SelfInfo.Account,
                ["AvatarUrl"] = "",
                ["Icon"] = skinID,
                ["IconFrame"] = 0,
                ["NickName"] = LocalizationMGR.Inst.GetLocalizedString("100100"),
                ["HP"] = TutorialData.Inst.UserHP,
                ["Shield"] = TutorialData.Inst.UserShield,
                ["TmpShield"] = TutorialData.Inst.UserTmpShield,
                ["PowerLevel"] = TutorialData.Inst.UserPowerLevel,
                ["PowerPercent"] = TutorialData.Inst.UserPowerPercent,
                ["SkillIDs"] = skillIDsList,
                ["WaittingRelease"] = waittingRelease,
                ["CardInfo"] = null,
            };
        }

        /// <summary>
        /// Mirrors UserData for the opposing side, using the enemy skill list, grid and power and
        /// shield fields. Its identity is fixed: PlayerID 1, Account "Faker", card 990201 and
        /// nickname key "6139".
        /// </summary>
        private JObject EnemyData(int id, int skinID)
        {

            JArray waittingRelease = new JArray();

            JArray skillIDsList = new JArray();
            if (CharacterTable.Inst.FindDataByID(id) != null)
            {
                foreach (var item in TutorialData.Inst.EnemySkillList)
                {
                    skillIDsList.Add(new JArray { item, TutorialData.Inst.SkillLevel, });
                }
            }

            //清空棋盤
            for (int i = 0; i < TutorialData.Inst.EnemyGrid.GetLength(0); i++)
            {
                for (int j = 0; j < TutorialData.Inst.EnemyGrid.GetLength(1); j++)
                {
                    TutorialData.Inst.EnemyGrid[i, j] = new();
                    TutorialData.Inst.EnemyGrid[i, j].SkillID = -1;
                }
            }

            TutorialData.Inst.EnemyPowerLevel = 1;
            TutorialData.Inst.EnemyPowerPercent = 0;
            TutorialData.Inst.EnemyShield = 0;
            TutorialData.Inst.EnemyTmpShield = -1;

            return new JObject
            {
                ["CharacterID"] = id,
                ["CharacterRank"] = 1,
                ["CharacterLv"] = 1,
                ["CharacterSkinID"] = skinID,
                ["CharacterCardID"] = 990201,
                ["PlayerID"] = 1,
                ["Account"] = "Faker",
                ["AvatarUrl"] = "",
                ["Icon"] = skinID,
                ["IconFrame"] = 0,
                ["NickName"] = LocalizationMGR.Inst.GetLocalizedString("6139"),
                ["HP"] = TutorialData.Inst.EnemyHP,
                ["Shield"] = TutorialData.Inst.EnemyShield,
                ["TmpShield"] = TutorialData.Inst.EnemyTmpShield,
                ["PowerLevel"] = TutorialData.Inst.EnemyPowerLevel,
                ["PowerPercent"] = TutorialData.Inst.EnemyPowerPercent,
                ["SkillIDs"] = skillIDsList,
                ["WaittingRelease"] = waittingRelease,
                ["CardInfo"] = null,
            };
        }


        #region 覆蓋scv內資料


        /// <summary>
        /// 設定掉落等待時間
        /// </summary>
        /// <returns></returns>
        private JObject WattingDropDuration()
        {
            // DropTime has two entries, 1000 and 300; SelectDoneDropTime has two entries of 150
            // each.
            JArray dropTimeArry = new JArray();
            dropTimeArry.Add(1000);
            dropTimeArry.Add(300);

            JArray selectDoneDropTimeArry = new JArray();
            selectDoneDropTimeArry.Add(150);
            selectDoneDropTimeArry.Add(150);

            JObject json = new JObject
            {
                ["BlackHoleAnimationTime"] = 250,
                ["DieTipTime"] = 1000,
                ["DropTime"] = dropTimeArry,
                ["PopUp"] = 500,
                ["TipTime"] = 500,
                ["SelectDoneDropTime"] = selectDoneDropTimeArry,
            };

            return json;
        }

        /// <summary>
        /// Sixteen entries that rise in steps of 100, from 100 up to 1600.
        /// </summary>
        private JArray SettingAntiBreakConfig()
        {
            JArray result = new()
            {
                100,
                200,
                300,
                400,
                500,
                600,
                700,
                800,
                900,
                1000,
                1100,
                1200,
                1300,
                1400,
                1500,
                1600,
            };

            return result;
        }

        /// <summary>
        /// Sixteen entries, the same length as SettingAntiBreakConfig: two zeros, then 100 up to
        /// 1400 in steps of 100, which is that table shifted two places later.
        /// </summary>
        private JArray SettingInterruptionConfig()
        {
            JArray result = new()
            {
                0,
                0,
                100,
                200,
                300,
                400,
                500,
                600,
                700,
                800,
                900,
                1000,
                1100,
                1200,
                1300,
                1400,
            };

            return result;
        }

        /// <summary>
        /// Sixteen entries whose gaps grow by 5 from 50 to 90 and then shrink by 5 back to 60; for
        /// example, 590 to 680 is +90 and 680 to 765 is +85.
        /// </summary>
        private JArray SettingLineConfig()
        {
            JArray result = new()
            {
                50,
                100,
                155,
                215,
                280,
                350,
                425,
                505,
                590,
                680,
                765,
                845,
                920,
                990,
                1055,
                1115,
            };

            return result;
        }
        #endregion
        /// <summary>
        /// Returns a fixed string literal that is placed as-is under SpacConf's BuffConf key.
        /// Nothing in it is built at runtime, so changing it means replacing the whole string.
        /// </summary>
        private string BuffConf()
        {
            return "H4sIAAAAAAAA_7yRwUoDMRCG32XOKcxuqWBu2xZRKFhob0sOaZNug9tE0iylyB4UvPXsY3gRFPR1rL6G7KZV290iHjSBwP_PhGT-L76CdjaZnHWBBohB64hAx-gJ0Kpf6OHyUgINvIics2qUOTkHGsP69vH15Q6Yr52kPAEas89OPp7OpHYdo4Vyyui6Yt-aER-pVLll-ayvdzPLNzeO_WIEBkonqTy3HaOd0pnJ5kBD39_mzkkLNEaCBFkx0GzGtQAae2u7GfmlZgROVTLtW2Vs-Uck0DOLHR0JUYTW2KYWCTHkNpGujC0S4nsCASut6txln0mFWeiNM3B8fNHjS2nnQDHPyRegxiFyjSq6sA7d2-r6_Xm1vnla3z_8LcAQEUnNcYBo8DPRADEkTRK2_oMq7vDECs8anPsw91E285x9AAAA__8BAAD__3rUPHOFAwAA";
        }
    }
}
