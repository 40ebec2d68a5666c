/*
 * Builds a fake room match-success message for the tutorial: a JSON object with message type and
 * method fields, fixed match settings and a two-player list with the user first and the enemy
 * second. Simulation also stores the scene ID in GameData and deserializes the JSON into a
 * RoomNormalMatch cached in CacheData, then returns the JSON. Both player entries use rank 1, a
 * localized nickname and a score of -1.
 */
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class TutorialSimulationRoomNormalMatch
    {
        /// <summary>
        /// sceneID defaults to 1. ReadyTimeup is a fixed literal, not derived from the current
        /// time.
        /// </summary>
        public JObject Simulation(int userCharacterID,int userCharacterSkinID,int enemyCharacterID,int enemyCharacterSkinID,int sceneID = 1)
        {
            var Players = new JArray();
            Players.Add(UserData(userCharacterID,userCharacterSkinID));
            Players.Add(EnemyData(enemyCharacterID,enemyCharacterSkinID));
            var jsonData = new JObject()
            {
                ["t"] = "room",
                ["m"] = "normalMatch",
                ["MatchType"] = 2,
                ["State"] = "Success",
                ["ReadyDuration"] = 20000,
                ["ReadyTimeup"] = 1757563298626,
                ["TimeDuration"] = 300000,
                ["SceneID"] = sceneID,
                ["Players"] = Players,
            };
            GameData.Inst.SceneID = sceneID;
            // ToObject maps the JSON properties by name onto RoomNormalMatch, so the cached model
            // matches the returned JSON.
            var model = jsonData.ToObject<RoomNormalMatch>();
            CacheData.Inst.RoomNormalMatch = model;
            return jsonData;
        }

        /// <summary>
        /// The user entry takes its account from the cached self info and a fixed icon value.
        /// </summary>
        private JObject UserData(int characterID,int characterSkinID)
        {
            return new JObject()
            {
                ["CharacterID"] =characterID,
                ["SkinID"] = characterSkinID,
                ["CharacterRank"] = 1,
                ["Account"] = CacheData.Inst.SelfInfo.Account,
                ["AvatarUrl"] = "",
                ["Icon"] = 100101,
                ["NickName"] = LocalizationMGR.Inst.GetLocalizedString("100100"),
                ["Score"] = -1,
            };
        }
        /// <summary>
        /// The enemy entry uses a fixed account string, icon 0 and an empty avatar URL.
        /// </summary>
        private JObject EnemyData(int characterID,int characterSkinID)
        {
            return new JObject()
            {
                ["CharacterID"] = characterID,
                ["SkinID"] = characterSkinID,
                ["CharacterRank"] = 1,
                ["Account"] = "Faker",
                ["AvatarUrl"] ="",
                ["Icon"] = 0,
                ["NickName"] = LocalizationMGR.Inst.GetLocalizedString("6119"),
                ["Score"] = -1,
            };
        }
        }
}
