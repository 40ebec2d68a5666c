/*
 * Builds t "table", m "cardInfoPause" messages for either the user or the enemy, each with one
 * Players entry marked as a full pause and not a buff-drop pause. Unlike the cardInfo builders,
 * nothing here calls GetTime or reads TutorialData. The pause time args are always a new array of
 * three -1 values, matching what the Delete builder writes into TimeArgs.
 */
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    public class TutorialSimulationTableCardInfoPause
    {
        public JObject SimulationUser()
        {
            var playersArray = new JArray();
            playersArray.Add(UserData());

            var simulation = new JObject
            {
                ["t"] = "table",
                ["m"] = "cardInfoPause",
                ["Players"] = playersArray,
            };
            return simulation;
        }

        public JObject SimulationEnemy()
        {
            var playersArray = new JArray();
            playersArray.Add(EnemyData());

            var simulation = new JObject
            {
                ["t"] = "table",
                ["m"] = "cardInfoPause",
                ["Players"] = playersArray,
            };
            return simulation;
        }
       

        /// <summary>
        /// Account comes from the cached self info. EnemyData differs only in using a fixed account
        /// string.
        /// </summary>
        private JObject UserData()
        {
            var array = new JArray();
            array.Add(-1);
            array.Add(-1);
            array.Add(-1);
            
            var args= new JObject
            {
                ["Account"] = Singleton<CacheData>.Inst.SelfInfo.Account,
                ["IsFullPause"] = true,
                ["IsBuffDropPause"] = false,
                ["CardInfoPauseTimeArgs"] = array,
            };
            return args;
        }
        private JObject EnemyData()
        {
            var array = new JArray();
            array.Add(-1);
            array.Add(-1);
            array.Add(-1);
            var args= new JObject
            {
                ["Account"] = "Faker",
                ["IsFullPause"] = true,
                ["IsBuffDropPause"] = false,
                ["CardInfoPauseTimeArgs"] = array,
            };
            return args;
        }
    }
}
