/*
 * Builds "table"/"skillBreak" messages that cancel one pending skill for the user or for the
 * enemy. Each side takes the first entry of its waiting-release collection and reports that
 * entry's first skill ID and its ReleaseID. It then removes the entry by ReleaseID and clears the
 * side's waiting-for-hit flag, and if the entry was running, it also clears the running-skill and
 * progress flags. For skill 190103, EndTmpShield and then ResetTmpShield are triggered, with self:
 * false on the enemy side.
 */
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Utility
{
    public class TutorialSimulationTableSkillBreak
    {
        /// <summary>
        /// breakType defaults to HitBreak. SimulationEnemy has no such parameter and always passes
        /// HitBreak.
        /// </summary>
        public JObject SimulationUser(string breakType = SkillBreakResultType.HitBreak)
        {
            JArray players = new JArray();
            players.Add(UserData(breakType));

            JObject resultJson = new JObject
            {
                ["t"] = "table",
                ["m"] = "skillBreak",
                ["Players"] = players,
            };

            return resultJson;
        }

        public JObject SimulationEnemy()
        {
            JArray players = new JArray();
            players.Add(EnemyData(SkillBreakResultType.HitBreak));

            JObject resultJson = new JObject
            {
                ["t"] = "table",
                ["m"] = "skillBreak",
                ["Players"] = players,
            };

            return resultJson;
        }

        private JObject UserData(string breakType)
        {
            // Precondition: UserWaittingRelease must hold at least one entry, or ElementAt(0)
            // throws.
            var item = TutorialData.Inst.UserWaittingRelease.ElementAt(0).Value;

            JObject player = new JObject();
            player["Account"] = CacheData.Inst.SelfInfo.Account;
            // Only the first element of the entry's SkillID is reported and checked below.
            player["SkillID"] = item.SkillID[0];
            player["RemoveReleaseID"] = item.ReleaseID;
            player["BreakType"] = breakType;

            // The two events run in this order, ending the temporary shield before resetting it,
            // and only when the broken skill is 190103.
            if (item.SkillID[0] == 190103)
            {
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EndTmpShield);
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ResetTmpShield);
            }
            // The entry is removed only after its fields have been copied into the message, so the
            // returned JObject still describes the removed release.
            TutorialData.Inst.UserWaittingRelease.Remove(item.ReleaseID);
            TutorialData.Inst.UserIsWaittingHitFinish = false;
            // The running and progress flags are cleared only when the cancelled entry was the
            // running one; breaking a queued entry leaves the current skill untouched.
            if(item.IsRunning)
            {
                TutorialData.Inst.UserIsRunningSkill = false;
                TutorialData.Inst.UserIsProgres = false;
            }
           
            return player;
        }

        private JObject EnemyData(string breakType = SkillBreakResultType.HitBreak)
        {
            
            Debug.LogError("打斷C");
            // Same precondition as the user side: EnemyWaittingRelease must not be empty.
            var item = TutorialData.Inst.EnemyWaittingRelease.ElementAt(0).Value;

            JObject player = new JObject();
            player["Account"] = "Faker";
            player["SkillID"] = item.SkillID[0];
            player["RemoveReleaseID"] = item.ReleaseID;
            player["BreakType"] = breakType;

            if (item.SkillID[0] == 190103)
            {
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EndTmpShield, self: false);
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.ResetTmpShield, self: false);
            }
            // Uses the same removal and flag-reset order as UserData, but on the enemy's fields.
            TutorialData.Inst.EnemyWaittingRelease.Remove(item.ReleaseID);
            TutorialData.Inst.EnemyIsWaittingHitFinish = false;
            if (item.IsRunning)
            {
                TutorialData.Inst.EnemyIsRunningSkill = false;
                TutorialData.Inst.EnemyIsProgres = false;
            }
            return player;
        }

    }
}
