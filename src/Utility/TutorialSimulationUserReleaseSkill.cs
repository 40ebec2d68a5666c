using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// Accepts the player's skill release in the tutorial ("user/releaseSkill"); the release
    /// itself is queued by TutorialSimulationTableSkillWaittingRelease.
    /// </summary>
    public class TutorialSimulationUserReleaseSkill
    {
        public JObject Simulation()
        {
            return new JObject
            {
                ["t"] = "user",
                ["m"] = "releaseSkill",
                ["e"] = 0,
                ["IsOK"] = true,
                ["ErrString"] = "",
            };
        }
    }
}
