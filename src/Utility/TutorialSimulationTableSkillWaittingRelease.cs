/*
 * Builds skillWaittingRelease table messages for the tutorial. Each side method may first turn
 * that side's pending card selection into a new queued release, and then serializes the side's
 * whole queue. NewRelease takes the skill from the first selected grid cell that has one and fills
 * the release from the skill table. Build wraps the queue in the message shape. The queues,
 * selections and id counters live in the shared TutorialData singleton.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Builds "table/skillWaittingRelease" messages for one side: the side's queue of releases
    /// waiting to be cast. With release ID 0 and a new card selection, the selection first becomes
    /// a release at the end of the queue (its skill is the selected skill card's, its value the
    /// skill's base value as attack or heal).
    /// </summary>
    public class TutorialSimulationTableSkillWaittingRelease
    {
        private const string EnemyAccount = "Faker";

        // The selection lists already queued, so a later report does not queue them again.
        private static List<int> s_queuedUserSelection;
        /// <summary>
        /// Static, so this guard is shared by every instance of the class.
        /// </summary>
        private static List<int> s_queuedEnemySelection;

        public JObject SimulationUser(int releaseID)
        {
            var data = Singleton<TutorialData>.Inst;
            // Queues only once per list instance: the same selection list reported again is
            // skipped, while a new list, even one with equal contents, queues again.
            if (releaseID == 0 && data.UserSelectCard.Count > 0 && !ReferenceEquals(data.UserSelectCard, s_queuedUserSelection))
            {
                s_queuedUserSelection = data.UserSelectCard;
                // The counter is advanced before NewRelease, so an id is used up even when no
                // release results.
                var release = NewRelease(++data.UserReleaseID, data.UserSelectCard, data.UserGrid, Singleton<CacheData>.Inst.SelfInfo.ID);
                if (release != null) data.UserWaittingRelease[release.ReleaseID] = release;
            }
            return Build(Singleton<CacheData>.Inst.SelfInfo.Account, data.UserWaittingRelease);
        }

        public JObject SimulationEnemy(int releaseID)
        {
            var data = Singleton<TutorialData>.Inst;
            if (releaseID == 0 && data.EnemySelectCard.Count > 0 && !ReferenceEquals(data.EnemySelectCard, s_queuedEnemySelection))
            {
                s_queuedEnemySelection = data.EnemySelectCard;
                var release = NewRelease(++data.EnemyReleaseID, data.EnemySelectCard, data.EnemyGrid, 0);
                if (release != null) data.EnemyWaittingRelease[release.ReleaseID] = release;
            }
            return Build(EnemyAccount, data.EnemyWaittingRelease);
        }

        private static WaittingRelease NewRelease(int releaseID, List<int> selection, CardInfo[,] grid, int playerID)
        {
            int skillID = 0;
            foreach (var pos in selection)
            {
                // Positions 0 to 15 map row-major onto the 4x4 grid; for example, 6 maps to row 1,
                // column 2. Other positions are skipped.
                var cell = pos >= 0 && pos < 16 ? grid[pos / 4, pos % 4] : null;
                if (cell != null && cell.SkillID > 0)
                {
                    skillID = cell.SkillID;
                    break;
                }
            }
            // If no selected cell carries a skill, there is no release and the queue is unchanged.
            if (skillID == 0) return null;

            int level = Singleton<TutorialData>.Inst.SkillLevel;
            var skill = Singleton<SkillTable>.Inst.FindDataByID(skillID);
            // For an attack skill with base value 120, Attack is 120 and AddHP is -1; other types
            // swap these, and a skill missing from the table leaves both at -1.
            bool isAttack = skill != null && skill.SKILL_TYPE == SkillType.Attack;
            return new WaittingRelease
            {
                ReleaseID = releaseID,
                SkillID = new List<int> { skillID, selection.Count, level },
                SelectCount = selection.Count,
                SelectDoneTimeUnix = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                PlayerID = playerID,
                Attack = skill != null && isAttack ? skill.BASE_VALUE : -1,
                AddHP = skill != null && !isAttack ? skill.BASE_VALUE : -1,
                AntiBreak = skill != null ? skill.ANTI_BREAK_VALUE : -1,
                InterruptionValue = skill != null ? new List<int> { skill.INTERRUPTION_VALUE, 0 } : new List<int>(),
            };
        }

        private static JObject Build(string account, Dictionary<int, WaittingRelease> queue)
        {
            var releases = new JArray();
            // Every queued release is sent each time, not just the new one.
            foreach (var release in queue.Values)
                releases.Add(JObject.FromObject(release));

            return new JObject
            {
                ["t"] = "table",
                ["m"] = "skillWaittingRelease",
                ["Players"] = new JArray
                {
                    new JObject
                    {
                        ["Account"] = account,
                        ["WaittingRelease"] = releases,
                    },
                },
            };
        }
    }
}
