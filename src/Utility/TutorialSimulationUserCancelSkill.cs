using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// Accepts the player's skill cancel in the tutorial ("user/cancelSkill"); the break that
    /// follows is built by TutorialSimulationTableSkillBreak.
    /// </summary>
    public class TutorialSimulationUserCancelSkill
    {
        public JObject Simulation()
        {
            return new JObject
            {
                ["t"] = "user",
                ["m"] = "cancelSkill",
                ["e"] = 0,
                ["IsOK"] = true,
                ["ErrString"] = "",
            };
        }
    }
}
