using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// Answers the player's card unselection in the tutorial ("user/unselectCard"); PosIDs is the
    /// selection that remains.
    /// </summary>
    public class TutorialSimulationUserUnselectCard
    {
        public JObject Simulation(JObject json)
        {
            var posIDs = json?["PosIDs"] as JArray ?? new JArray();
            return new JObject
            {
                ["t"] = "user",
                ["m"] = "unselectCard",
                ["e"] = 0,
                ["IsOK"] = true,
                ["ErrString"] = "",
                ["PosIDs"] = posIDs,
            };
        }
    }
}
