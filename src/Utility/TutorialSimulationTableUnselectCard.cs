using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Echoes a card unselection back as a "table/unselectCard" message for one side; PosIDs is
    /// the selection that remains.
    /// </summary>
    public class TutorialSimulationTableUnselectCard
    {
        public JObject SimulationUser(JObject json)
        {
            return Build(Singleton<CacheData>.Inst.SelfInfo.Account, json);
        }

        public JObject SimulationEnemy(JObject json)
        {
            return Build("Faker", json);
        }

        private static JObject Build(string account, JObject json)
        {
            var posIDs = json?["PosIDs"] as JArray ?? new JArray();
            return new JObject
            {
                ["t"] = "table",
                ["m"] = "unselectCard",
                ["Players"] = new JArray
                {
                    new JObject
                    {
                        ["Account"] = account,
                        ["PosIDs"] = posIDs,
                    },
                },
            };
        }
    }
}
