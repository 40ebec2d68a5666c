/*
 * Builds the "table"/"result" message that ends the tutorial battle, with the user at Players
 * index 0 and the enemy at index 1. From the user's side, only the character ID (from GameData),
 * the account (from CacheData) and the current HP (from TutorialData) vary. Every other user
 * field, and the whole enemy entry apart from its localized nickname, is a fixed zero, empty
 * string, null or constant.
 */
using Newtonsoft.Json.Linq;
using Utility.Localization;

namespace Utility
{
    public class TutorialSimulationTableResult
    {
        /// <summary>
        /// Builds a fresh JObject each call and changes no shared state, so it can be called more
        /// than once.
        /// </summary>
        public JObject Simulation()
        {
            JArray players = new JArray();
            players.Add(UserData());
            players.Add(EnemyData());

            JObject json = new JObject
            {
                ["t"] = "table",
                ["m"] = "result",
                ["Players"] = players,
            };

            return json;
        }

        private JObject UserData()
        {
            // The daily fighting block reports no reward, no wins and a Timeup of 0.
            JObject objectFightingDaily = new JObject();
            objectFightingDaily["Rewardget"] = null;
            objectFightingDaily["FightingWin"] = 0;
            objectFightingDaily["Timeup"] = 0;

            // Before and after levels are both 1 and the experience values are all 0, so the
            // result reports no experience gained.
            JObject objectCharacterExpUp = new JObject();
            objectCharacterExpUp["BeforeLv"] = 1;
            objectCharacterExpUp["BeforeExp"] = 0;
            objectCharacterExpUp["AfterLv"] = 1;
            objectCharacterExpUp["AfterExp"] = 0;
            objectCharacterExpUp["DailyCharacterExp"] = 0;
            objectCharacterExpUp["DailyLimitCharacterExp"] = 0;
            objectCharacterExpUp["ExpUpState"] = 0;
            objectCharacterExpUp["ExpUpStateValue"] = 0;


            // ResultType is 1 for the user and 0 for the enemy in EnemyData. HP is whatever
            // TutorialData.Inst.UserHP holds when the battle ends.
            return new JObject
            {
                ["CharacterID"] = GameData.Inst.UserPlayerData.CharacterID,
                ["Account"] = CacheData.Inst.SelfInfo.Account,
                ["AvatarUrl"] = "",
                ["Icon"] = 0,
                ["IconFrame"] = 0,
                ["HP"] = TutorialData.Inst.UserHP,
                ["NickName"] = LocalizationMGR.Inst.GetLocalizedString("100100"),
                ["ResultType"] = 1,
                ["BeforeScore"] = 0,
                ["AfterScore"] = 0,
                ["AfterScore"] = 0,
                ["ScoreAddStateValue"] = 0,
                ["Awards"] = null,
                ["FightingDaily"] = objectFightingDaily,
                ["NormalPassTicket"] = null,
                ["ResultCharacterExpUp"] = objectCharacterExpUp,
                ["StatisticsTotalDmgAtkValue"] = 0,
                ["StatisticsTotalDefAtkValue"] = 0,
                ["Statistics"] = null,
            };
        }

        /// <summary>
        /// The enemy entry has CharacterID 0, HP 0 and null detail blocks; only its nickname is
        /// localized, using key "6119".
        /// </summary>
        private JObject EnemyData()
        {
            return new JObject
            {
                ["CharacterID"] = 0,
                ["Account"] = "Faker",
                ["AvatarUrl"] = "",
                ["Icon"] = 0,
                ["IconFrame"] = 0,
                ["HP"] = 0,
                ["NickName"] = LocalizationMGR.Inst.GetLocalizedString("6119"),
                ["ResultType"] = 0,
                ["BeforeScore"] = 0,
                ["AfterScore"] = 0,
                ["AfterScore"] = 0,
                ["ScoreAddStateValue"] = 0,
                ["Awards"] = null,
                ["FightingDaily"] = null,
                ["NormalPassTicket"] = null,
                ["ResultCharacterExpUp"] = null,
                ["StatisticsTotalDmgAtkValue"] = 0,
                ["StatisticsTotalDefAtkValue"] = 0,
                ["Statistics"] = null,
            };
        }
    }
}
