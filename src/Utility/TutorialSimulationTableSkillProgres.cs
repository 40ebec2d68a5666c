/*
 * Builds simulated "skillProgres" table messages for the tutorial, one for the local user and one
 * for the enemy. Each message wraps a single player entry in a "Players" array. To build that
 * entry, the code reads the first pending release from the shared TutorialData singleton and looks
 * its skill up in SkillTable. It sets that side's skill-running and progress flags, stamps a
 * start/cast/end time triple, and fires a TutorialSimulationEvent carrying the cast time and
 * release ID. The matching release builder later reads the same first pending entry and clears the
 * progress flag.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class TutorialSimulationTableSkillProgres
    {
        /// <summary>
        /// 個人自動 Simulation Data
        /// </summary>
        public JObject SimulationUser()
        {
            // The array always holds exactly one player object.
            var timeArgs = new JArray();
            timeArgs.Add(UserData());

            return new JObject
            {
                ["t"] = "table",
                ["m"] = "skillProgres",
                ["Players"] = timeArgs
            };
        }

        /// <summary>
        /// 個人自動 Simulation Data
        /// </summary>
        public JObject SimulationEnemy()
        {
            var timeArgs = new JArray();
            timeArgs.Add(EnemyData());

            return new JObject
            {
                ["t"] = "table",
                ["m"] = "skillProgres",
                ["Players"] = timeArgs
            };
        }

        private JObject UserData()
        {
            // Both flags are raised before the payload is built; the release builder later sets
            // UserIsProgres back to false.
            Singleton<TutorialData>.Inst.UserIsRunningSkill = true;
            Singleton<TutorialData>.Inst.UserIsProgres = true;
            var pts = new JArray();

            // Only the first pending entry is used; an empty collection makes ElementAt throw
            // ArgumentOutOfRangeException.
            var release = Singleton<TutorialData>.Inst.UserWaittingRelease.ElementAt(0).Value;
            // AttributesType stays 0 when the skill is not found or its SKILL_TYPE is 10, and
            // becomes 1 for any other type.
            int debuffType = 0;
            SkillClass skill = Singleton<SkillTable>.Inst.FindDataByID(release.SkillID[0]);
            if (skill != null)
                if (skill.SKILL_TYPE == 10)
                    debuffType = 0;
                else
                    debuffType = 1;
            // TimeArgs is [now, cast time, now + cast time]; for example, now 1000 and CAST_TIME
            // 3800 give [1000, 3800, 4800].
            long time = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            pts.Add(time);
            pts.Add(skill.CAST_TIME);
            pts.Add(time + skill.CAST_TIME);

            JObject skillProgres = new JObject();
            skillProgres["ReleaseID"] = release.ReleaseID;
            skillProgres["SkillID"] = release.SkillID[0];
            // SkillID index 0 is sent as the skill ID and index 2 as the skill level.
            skillProgres["SkillLevel"] = release.SkillID[2];
            skillProgres["DebuffID"] = "";
            skillProgres["AttributesType"] = debuffType;
            skillProgres["TimeArgs"] = pts;

            JObject data = new JObject();
            data["Account"] = Singleton<CacheData>.Inst.SelfInfo.Account;
            data["SkillProgres"] = skillProgres;

            // The event carries the cast time and release ID so listeners can time the progress
            // display.
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.UserSkillProgres, null, TargetMethod.TutorialStart, false, null, null, null, null, null, skill.CAST_TIME, null, release.ReleaseID, null, null, 0, 0, 0, 0, 0, 0, 0, true);
            return data;
        }

        private JObject EnemyData()
        {
            // Mirrors UserData but uses the enemy flags, the enemy pending releases and a fixed
            // account string.
            Singleton<TutorialData>.Inst.EnemyIsRunningSkill = true;
            Singleton<TutorialData>.Inst.EnemyIsProgres = true;
            var pts = new JArray();

            var release = Singleton<TutorialData>.Inst.EnemyWaittingRelease.ElementAt(0).Value;
            int debuffType = 0;
            SkillClass skill = Singleton<SkillTable>.Inst.FindDataByID(release.SkillID[0]);
            if (skill != null)
                if (skill.SKILL_TYPE == 10)
                    debuffType = 0;
                else
                    debuffType = 1;
            long time = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            pts.Add(time);
            pts.Add(skill.CAST_TIME);
            pts.Add(time + skill.CAST_TIME);

            JObject skillProgres = new JObject();
            skillProgres["ReleaseID"] = release.ReleaseID;
            skillProgres["SkillID"] = release.SkillID[0];
            skillProgres["SkillLevel"] = release.SkillID[2];
            skillProgres["DebuffID"] = "";
            skillProgres["AttributesType"] = debuffType;
            skillProgres["TimeArgs"] = pts;

            JObject data = new JObject();
            data["Account"] = "Faker";
            data["SkillProgres"] = skillProgres;

            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySkillProgres, null, TargetMethod.TutorialStart, false, null, null, null, null, null, skill.CAST_TIME, null, release.ReleaseID, null, null, 0, 0, 0, 0, 0, 0, 0, true);
            return data;
        }
    }
}
