using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// Answers the player's card selection in the tutorial as the server would ("user/selectCard").
    /// </summary>
    public class TutorialSimulationUserSelectCard
    {
        public JObject Simulation(JObject json)
        {
            var posIDs = json?["PosIDs"] as JArray ?? new JArray();
            return new JObject
            {
                ["t"] = "user",
                ["m"] = "selectCard",
                ["e"] = 0,
                ["IsOK"] = true,
                ["ErrString"] = "",
                ["PosIDs"] = posIDs,
            };
        }
    }
}
