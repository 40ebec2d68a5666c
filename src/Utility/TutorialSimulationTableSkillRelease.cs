/*
 * Builds simulated "skillRelease" table messages for the tutorial, for the user and for the enemy.
 * Each builder takes the first pending release from TutorialData and clears that side's progress
 * flag. It computes the side's new power percent and level from the skill's energy fluctuation,
 * and tutorial-step scripts can replace those values. It then builds one time array per hit, from
 * channeling data or as a single hit after flight. Percent above 100 rolls into one extra level,
 * capped at 4. The new level and percent are written back to TutorialData, and a release event
 * fires with the list of per-hit durations.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class TutorialSimulationTableSkillRelease
    {
        /// <summary>
        /// 個人自動 Simulation Data
        /// </summary>
        public JObject SimulationUser()
        {
            var timeArgs = new JArray();
            timeArgs.Add(UserData());

            return new JObject
            {
                ["t"] = "table",
                ["m"] = "skillRelease",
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
                ["m"] = "skillRelease",
                ["Players"] = timeArgs
            };
        }

        private JObject UserData()
        {
            // Clears the progress flag that the progres builder raised for the same pending
            // release.
            Singleton<TutorialData>.Inst.UserIsProgres = false;
            var pts = new JArray();

            var release = Singleton<TutorialData>.Inst.UserWaittingRelease.ElementAt(0).Value;
            SkillClass skill = Singleton<SkillTable>.Inst.FindDataByID(release.SkillID[0]);
            // Integer division drops the remainder; for example, a fluctuation of 1550 gives 15,
            // and anything below 100 gives 0.
            int fluctuation = skill.SELF_ENERGY_FLUCTUATIONS[0] / 100;
            // This is the default gain; the tutorial-step switch below may replace it.
            int percent = Singleton<TutorialData>.Inst.UserPowerPercent + fluctuation;
            int level = Singleton<TutorialData>.Inst.UserPowerLevel;
            // Steps 0 and 1 use scripted values, step 2 scales the gain by the release's select
            // count, and any other step keeps the default gain.
            switch (Singleton<TutorialData>.Inst.TutorialStep)
            {
                case 0:
                case 1:
                    switch (release.SkillID[0])
                    {
                        case 190101:
                            // The first 190101 release in these steps sets 40% at level 1 and
                            // bumps the counter. Later releases give 0% at level 2.
                            if (Singleton<TutorialData>.Inst.UserReleaseSkillRank1 == 0)
                            {
                                percent = 40;
                                level = 1;
                                Singleton<TutorialData>.Inst.UserReleaseSkillRank1++;
                            }
                            else
                            {
                                percent = 0;
                                level = 2;
                            }

                            break;
                        case 290101:
                            // The first 290101 release sets 50% at level 2 and any later one 0% at
                            // level 3; both branches bump the counter.
                            if (Singleton<TutorialData>.Inst.UserReleaseSkillRank2 == 0)
                            {
                                percent = 50;
                                level = 2;
                                Singleton<TutorialData>.Inst.UserReleaseSkillRank2++;
                            }
                            else
                            {
                                percent = 0;
                                level = 3;
                                Singleton<TutorialData>.Inst.UserReleaseSkillRank2++;
                            }

                            break;
                        case 390101:
                            // 390101 always gets 40% at level 3. Skill IDs not listed keep the
                            // default percent and level.
                            percent = 40;
                            level = 3;
                            break;
                    }

                    break;
                case 2:
                    // Indexed by release.SelectCount, so values 0 to 16 are valid. For example,
                    // SelectCount 3 gives 150, a multiplier of 1.5, and a fluctuation of 15 adds
                    // (int)22.5 = 22.
                    int[] fluctuations = { 0, 1, 100, 150, 200, 250, 300, 350, 400, 450, 500, 550, 600, 650, 700, 750, 800 };
                    float selectCount = fluctuations[release.SelectCount] / 100f;
                    percent = Singleton<TutorialData>.Inst.UserPowerPercent + (int)(fluctuation * selectCount);
                    level = Singleton<TutorialData>.Inst.UserPowerLevel;
                    // At level 4 or above the percent is clamped to 100, so the rollover below
                    // does not fire. Below level 4, a percent over 100 is left for the rollover.
                    if (level >= 4)
                    {
                        if (percent > 100)
                        {
                            percent = 100;
                        }
                    }

                    break;
                default:
                    percent = Singleton<TutorialData>.Inst.UserPowerPercent + fluctuation;
                    level = Singleton<TutorialData>.Inst.UserPowerLevel;
                    break;
            }

            //命中數
            int maxCount = 1;
            // beenTime is now plus the flight duration, and every hit timestamp below is offset
            // from it.
            long beenTime = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + skill.FLIGHT_DURATION;
            int magicKeeping = skill.FLIGHT_DURATION;

            var realityTimes = new List<int>();
            // Each channeling entry gives a start offset [0], an end offset [1] and a server
            // offset [2], and produces one hit; HitMaxCount becomes the entry count.
            if (skill.CHANNELING_SKILL.Count > 0)
            {
                maxCount = skill.CHANNELING_SKILL.Count;
                foreach (var time in skill.CHANNELING_SKILL)
                {
                    // For example, with beenTime B and entry [3800, 4900, 1045], the hit is
                    // [B+3800, 1100, B+4900, B+1045].
                    var hitTimeArgs = new JArray
                    {
                        //施法開始(Cast Start):1704961616262
                        //施法結束(Cast End):1704961616262 + 3800
                        //魔法經營持開始(Magic  keeping Start):1704961616262 + 3800
                        //魔法經營持結束(Magic  keeping End):1704961616262 + 4900
                        //魔力經營持時間(Magic  keeping Time):4900  - 3800
                        //受擊開始時間:(這是理論上寫死的，不開虛擬測試用的就要用Server傳回來的HitStart)
                        //             (HitStart between：魔法經營持開始(Magic  keeping Start) and 魔力經營持結束(Magic  keeping End))
                        //             (1704961617307 < (1704961616262 + 3800) < 1704961616262 + 4900)
                        // [0]:客戶端起算-開始	   Client Cast Start
                        beenTime + time[0],
                        // [1]:客戶端起算-持續時間 Client Cast Duration
                        time[1] - time[0],
                        // [2]:客戶端起算-結束	   Client Cast End
                        beenTime + time[0] + (time[1] - time[0]),
                        // [3]:Server傳回		   Server Cast Time
                        beenTime + time[2]
                    };

                    pts.Add(hitTimeArgs);
                    // The first hit records its server offset time[2]; each later hit records its
                    // duration time[1] - time[0].
                    if (realityTimes.Count == 0)
                    {
                        realityTimes.Add(time[2]);
                    }
                    else
                    {
                        realityTimes.Add(time[1] - time[0]);
                    }
                }
                //注意:realityTimes是每次技能實際存在的時間
                //     realityTimes[0] = 魔力經營持時間，是技能存在的時間，這時間固定寫死
                //     realityTimes[1] = castEnd開始-magic keeping End，長度不固定
            }
            else
            {
                // Without channeling data there is one hit with zero duration, all stamps at
                // beenTime, and the flight duration as its only recorded time.
                realityTimes.Add(magicKeeping);
                var hitTimeArgs = new JArray
                {
                    beenTime,
                    0,
                    beenTime,
                    beenTime
                };
                pts.Add(hitTimeArgs);
            }


            // Only one rollover step is applied per call: 130 becomes 30 with level + 1, while 250
            // becomes 150.
            if (percent > 100)
            {
                percent -= 100;
                level += 1;
            }

            // Level is capped at 4; for example, level 4 with 130% becomes level 5, is set back to
            // 4, and keeps 30%.
            if (level > 4)
            {
                level = 4;
            }

            //"Release":{"ReleaseID":"1632509269","SkillID":390101,"SkillLevel":3,"HitMaxCount":1,"BeforePowerLevel":1,"BeforePowerPercent":2,"AffterPowerLevel":2,"AffterPowerPercent":4,"HitTimeArgs":[[1704945061877,0,1704945061877,1704945061877]]}
            JObject result = new JObject();
            result["ReleaseID"] = release.ReleaseID;
            result["SkillID"] = release.SkillID[0];
            result["SkillLevel"] = release.SkillID[2];
            result["HitMaxCount"] = maxCount;
            // The Before values are read from TutorialData before the new values are written back
            // further down, so this order must stay.
            result["BeforePowerLevel"] = Singleton<TutorialData>.Inst.UserPowerLevel;
            result["BeforePowerPercent"] = Singleton<TutorialData>.Inst.UserPowerPercent;
            result["AffterPowerLevel"] = level;
            result["AffterPowerPercent"] = percent;
            result["HitTimeArgs"] = pts;

            //一定要先算Level才能計算階級
            if (Singleton<TutorialData>.Inst.UserPowerLevel < level)
            {
                Debug.LogError($"User 升階級");
                Singleton<TutorialData>.Inst.IsUserUpLevel = true;
            }

            Singleton<TutorialData>.Inst.UserPowerLevel = level;
            Singleton<TutorialData>.Inst.UserPowerPercent = percent;

            JObject data = new JObject();
            data["Account"] = Singleton<CacheData>.Inst.SelfInfo.Account;
            data["State"] = "Success";
            data["SkillRelease"] = result;

            // The event passes the per-hit times list; the cast time and release ID arguments are
            // 0 here, unlike the progress event.
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.UserSkillRelease, null, TargetMethod.TutorialStart, false, null, null, null, null, null, 0, realityTimes,
                0, null, null, 0, 0, 0, 0, 0, 0, 0, true);
            return data;
        }

        private JObject EnemyData()
        {
            // Mirrors UserData for the enemy side, with the enemy flags, pending releases and
            // power fields.
            Singleton<TutorialData>.Inst.EnemyIsProgres = false;
            var pts = new JArray();

            var release = Singleton<TutorialData>.Inst.EnemyWaittingRelease.ElementAt(0).Value;
            SkillClass skill = Singleton<SkillTable>.Inst.FindDataByID(release.SkillID[0]);
            int fluctuation = skill.SELF_ENERGY_FLUCTUATIONS[0] / 100;
            int percent = Singleton<TutorialData>.Inst.EnemyPowerPercent + fluctuation;
            int level = Singleton<TutorialData>.Inst.EnemyPowerLevel;
            // Step 0 and any step other than 1 keep the default gain. Step 1 sets fixed values for
            // three skill IDs, and any other ID keeps the default.
            switch (Singleton<TutorialData>.Inst.TutorialStep)
            {
                case 0:
                    break;
                case 1:
                    switch (release.SkillID[0])
                    {
                        case 190103:
                            percent = 0;
                            level = 2;
                            break;
                        case 290102:
                            percent = 0;
                            level = 3;
                            break;
                        // In step 1, 390101 puts the enemy at level 4 with 0%.
                        case 390101:
                            percent = 0;
                            level = 4;
                            break;
                    }

                    break;
            }

            //命中數
            int maxCount = 1;
            long beenTime = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + skill.FLIGHT_DURATION;
            int magicKeeping = skill.FLIGHT_DURATION;

            var realityTimes = new List<int>();
            if (skill.CHANNELING_SKILL.Count > 0)
            {
                maxCount = skill.CHANNELING_SKILL.Count;
                foreach (var time in skill.CHANNELING_SKILL)
                {
                    int realityTimesCut = 0;
                    // For skill 190103 during HallDoneGuideStep0, each hit's duration and end
                    // stamp are shortened by 2300. The start and server stamps are not. For
                    // example, [1000, 5000, x] gives a duration of 1700.
                    if (skill.SKILL_ID == 190103 && Singleton<CacheData>.Inst.TutorialPart2Status == TutorialPart2Status.HallDoneGuideStep0)
                    {
                        realityTimesCut = 2300;
                    }

                    var hitTimeArgs = new JArray
                    {
                        //施法開始(Cast Start):1704961616262
                        //施法結束(Cast End):1704961616262 + 3800
                        //魔法經營持開始(Magic  keeping Start):1704961616262 + 3800
                        //魔法經營持結束(Magic  keeping End):1704961616262 + 4900
                        //魔力經營持時間(Magic  keeping Time):4900  - 3800
                        //受擊開始時間:(這是理論上寫死的，不開虛擬測試用的就要用Server傳回來的HitStart)
                        //             (HitStart between：魔法經營持開始(Magic  keeping Start) and 魔力經營持結束(Magic  keeping End))
                        //             (1704961617307 < (1704961616262 + 3800) < 1704961616262 + 4900)
                        // [0]:客戶端起算-開始	   Client Cast Start
                        beenTime + time[0],
                        // [1]:客戶端起算-持續時間 Client Cast Duration
                        time[1] - realityTimesCut - time[0],
                        // [2]:客戶端起算-結束	   Client Cast End
                        beenTime + time[0] + (time[1] - realityTimesCut - time[0]),
                        // [3]:Server傳回		   Server Cast Time
                        beenTime + time[2]
                    };
                    pts.Add(hitTimeArgs);
                    // The first hit records time[2] as in UserData; later hits record the
                    // shortened duration.
                    if (realityTimes.Count == 0)
                    {
                        realityTimes.Add(time[2]);
                    }
                    else
                    {
                        realityTimes.Add(time[1] - realityTimesCut - time[0]);
                    }
                }
                //注意:realityTimes是每次技能實際存在的時間
                //     realityTimes[0] = 魔力經營持時間，是技能存在的時間，這時間固定寫死
                //     realityTimes[1] = castEnd開始-magic keeping End，長度不固定
            }
            else
            {
                // Without channeling data the enemy gets one zero-length hit at beenTime, as the
                // user does.
                realityTimes.Add(magicKeeping);
                var hitTimeArgs = new JArray
                {
                    beenTime,
                    0,
                    beenTime,
                    beenTime
                };
                pts.Add(hitTimeArgs);
            }


            // Same single-step rollover as the user: 130 becomes 30 with level + 1.
            if (percent > 100)
            {
                percent -= 100;
                level += 1;
            }

            if (level > 4)
            {
                level = 4;
            }

            //"Release":{"ReleaseID":"1632509269","SkillID":390101,"SkillLevel":3,"HitMaxCount":1,"BeforePowerLevel":1,"BeforePowerPercent":2,"AffterPowerLevel":2,"AffterPowerPercent":4,"HitTimeArgs":[[1704945061877,0,1704945061877,1704945061877]]}
            JObject result = new JObject();
            result["ReleaseID"] = release.ReleaseID;
            result["SkillID"] = release.SkillID[0];
            result["SkillLevel"] = release.SkillID[2];
            result["HitMaxCount"] = maxCount;
            result["BeforePowerLevel"] = Singleton<TutorialData>.Inst.EnemyPowerLevel;
            result["BeforePowerPercent"] = Singleton<TutorialData>.Inst.EnemyPowerPercent;
            result["AffterPowerLevel"] = level;
            result["AffterPowerPercent"] = percent;
            result["HitTimeArgs"] = pts;

            //一定要先算Level才能計算階級
            if (Singleton<TutorialData>.Inst.EnemyPowerLevel < level)
            {
                Debug.LogError($"Enemy 升階級");
                Singleton<TutorialData>.Inst.IsEnemyUpLevel = true;
            }

            Singleton<TutorialData>.Inst.EnemyPowerLevel = level;
            Singleton<TutorialData>.Inst.EnemyPowerPercent = percent;

            JObject data = new JObject();
            // The enemy payload uses a fixed account string instead of the cached self account.
            data["Account"] = "Faker";
            data["State"] = "Success";
            data["SkillRelease"] = result;

            // Fires the enemy release event with its per-hit times list, shortened where the
            // 190103 cut applied.
            TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySkillRelease, null, TargetMethod.TutorialStart, false, null, null, null, null, null, 0, realityTimes,
                0, null, null, 0, 0, 0, 0, 0, 0, 0, true);
            return data;
        }
    }
}
