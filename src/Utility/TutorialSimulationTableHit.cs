/*
 * Simulates, on the client, the "table"/"hit" battle messages for a tutorial fight between the
 * user and an enemy. All battle state lives in the TutorialData singleton. SimulationUser and
 * SimulationEnemy each wrap one player step, built by UserData or EnemyData. Those read the first
 * pending release of that side, look up its skill in SkillTable and branch on SKILL_TYPE to apply
 * damage, healing, shield or temporary shield. They write the new values back to TutorialData,
 * fire TutorialSimulationEvent triggers for breaks and release completion, and return the
 * before/after snapshot. UserPowerPercent adjusts the user's power level and percent for the
 * user's own self-targeted skills.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 對戰教學
    /// </summary>
    public class TutorialSimulationTableHit
    {
        /// <summary>
        /// 玩家戰鬥資訊
        /// </summary>
        public JObject SimulationUser()
        {
            // The user step always holds exactly one player entry. Building it runs UserData,
            // which changes TutorialData. Nothing here removes the release from
            // UserWaittingRelease, so a second call applies the same release again.
            var player = new JArray();
            player.Add(UserData());
            // The "t"/"m" pair marks the message as a table hit; the per-hit details sit under
            // "Players".
            var step = new JObject
            {
                ["t"] = "table",
                ["m"] = "hit",
                ["Players"] = player
            };
            return step;
        }

        /// <summary>
        /// 怪物戰鬥資訊
        /// </summary>
        public JObject SimulationEnemy()
        {
            // Mirrors SimulationUser for the enemy's side. Building it runs EnemyData, which
            // changes the user's state in TutorialData.
            var player = new JArray();
            player.Add(EnemyData());
            var step = new JObject
            {
                ["t"] = "table",
                ["m"] = "hit",
                ["Players"] = player
            };
            return step;
        }

        /// <summary>
        /// 玩家戰鬥資料
        /// </summary>
        private JObject UserData()
        {
            // Always uses the first entry of UserWaittingRelease. ElementAt(0) throws if the
            // collection is empty, so callers must queue a release first.
            var wait = TutorialData.Inst.UserWaittingRelease.ElementAt(0).Value;
            // If no skill row is found, skillType stays 0, no switch case below matches, the hit
            // object stays empty and the step gets no Account or HitMode.
            var skill = SkillTable.Inst.FindDataByID(wait.SkillID[0]);
            var time = new JArray();
            // The same [now, 0, now] array, in Unix milliseconds, is used for both TimeArgs and
            // TotalTimeArgs.
            var now = global::System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            time.Add(now);
            time.Add(0);
            time.Add(now);
            // Defaults for a plain skill: one hit, no type and no completion delay.
            var number = 1;
            var skillType = 0;
            var delayTime = 0;
            if (skill != null)
            {
                // For a channeled skill, the hit count is the number of channel entries. The delay
                // is the third field of the last entry minus that of the first: entries with 0,
                // 300 and 600 give number 3 and delayTime 600.
                if (skill.CHANNELING_SKILL.Count > 0)
                {
                    number = skill.CHANNELING_SKILL.Count;
                    delayTime = skill.CHANNELING_SKILL[skill.CHANNELING_SKILL.Count - 1][2] - skill.CHANNELING_SKILL[0][2];
                }

                skillType = skill.SKILL_TYPE;
            }

            var hitResult = new JArray();
            var hit = new JObject();
            var hp = 0;
            var shield = 0;
            // A tmpShield of -1 means no temporary shield; damage branches treat any value at or
            // below 0 as absent.
            var tmpShield = -1;
            var powerLevel = 0;
            var powerPercent = 0;
            // hitStatus stays -1 unless a temporary shield swallows the whole attack, which sets
            // it to 6.
            var hitStatus = -1;
            switch (skillType)
            {
                // The user hits the enemy. Before-values are captured first, then damage passes
                // through layers in order: temporary shield, shield, HP.
                case 10: // 對敵方扣血 (對單一目標扣血)
                    {
                        hit["BeforeMaxHP"] = TutorialData.Inst.EnemyHPMax;
                        hit["BeforeHP"] = TutorialData.Inst.EnemyHP;
                        hit["BeforeShield"] = TutorialData.Inst.EnemyShield;
                        hit["BeforePowerLevel"] = TutorialData.Inst.EnemyPowerLevel;
                        hit["BeforePowerPercent"] = TutorialData.Inst.EnemyPowerPercent;
                        hit["BeforeTmpShield"] = TutorialData.Inst.EnemyTmpShield;
                        hit["AffterMaxHP"] = TutorialData.Inst.EnemyHPMax;

                        hp = TutorialData.Inst.EnemyHP;
                        shield = TutorialData.Inst.EnemyShield;
                        tmpShield = TutorialData.Inst.EnemyTmpShield;
                        powerLevel = TutorialData.Inst.EnemyPowerLevel;
                        powerPercent = TutorialData.Inst.EnemyPowerPercent;
                        // EnemyTmpShieldType is set to the skill type (22 or 23) when the enemy
                        // raised its temporary shield in EnemyData; type 23 changes how a hit that
                        // gets past it is treated.
                        var isShield = TutorialData.Inst.EnemyTmpShieldType == 23;
                        //戰鬥臨時護盾
                        if (TutorialData.Inst.EnemyTmpShield > 0 && isShield &&
                            wait.Attack <= TutorialData.Inst.EnemyTmpShield)
                        {
                            // The attack is fully blocked: no TutorialData value changes, so every
                            // After field equals its Before field.
                            hitStatus = 6;
                        }
                        else if (TutorialData.Inst.EnemyTmpShield > 0)
                        {
                            // With type 23 the whole attack passes on and the temporary shield
                            // drops to 0. Otherwise only the excess passes on. Example for type
                            // 22: shield 30 and attack 50 give nowAttact 20 and tmpShield -20, so
                            // the shield breaks; shield 80 and attack 50 leave tmpShield 30.
                            var nowAttact = isShield
                                ? wait.Attack
                                : wait.Attack - TutorialData.Inst.EnemyTmpShield;
                            tmpShield = isShield ? 0 : tmpShield - wait.Attack;
                            if (tmpShield > 0)
                            {
                                // The temporary shield survives with reduced value; the regular
                                // shield and HP are untouched.
                                TutorialData.Inst.EnemyTmpShield = tmpShield;
                            }
                            else
                            {
                                if (TutorialData.Inst.EnemyShield > 0)
                                {
                                    // Overflow spills from the shield into HP: shield 10 and
                                    // nowAttact 25 store shield 0 and take 15 from HP, clamped at
                                    // 0. HP is only written when the shield goes negative.
                                    shield = shield - nowAttact;
                                    TutorialData.Inst.EnemyShield = Mathf.Max(shield, 0);
                                    if (shield < 0)
                                    {
                                        hp = hp + shield;
                                        shield = 0;
                                        if (hp < 0)
                                        {
                                            hp = 0;
                                        }

                                        TutorialData.Inst.EnemyHP = hp;
                                    }
                                }
                                else
                                {
                                    hp = hp - nowAttact;
                                    if (hp < 0)
                                    {
                                        hp = 0;
                                    }

                                    TutorialData.Inst.EnemyHP = hp;
                                }

                                // The temporary shield is gone, so it is reset to -1 and a
                                // TableSkillBreak packet event is sent.
                                tmpShield = -1;
                                TutorialData.Inst.EnemyTmpShield = -1;
                                TutorialSimulationEvent.Trigger(
                                    TutorialSimulationEventType.SendPacket,
                                    null,
                                    TargetMethod.TableSkillBreak);
                            }
                        }
                        else if (TutorialData.Inst.EnemyShield > 0)
                        {
                            // No temporary shield: the attack hits the shield first, and any
                            // negative remainder reduces HP, as in the overflow case above.
                            shield = shield - wait.Attack;
                            TutorialData.Inst.EnemyShield = Mathf.Max(shield, 0);
                            if (shield < 0)
                            {
                                hp = hp + shield;
                                shield = 0;
                                if (hp < 0)
                                {
                                    hp = 0;
                                }

                                TutorialData.Inst.EnemyHP = hp;
                            }
                        }
                        else
                        {
                            // Neither shield is up, so the full attack comes off HP, clamped at 0.
                            hp = hp - wait.Attack;
                            if (hp < 0)
                            {
                                hp = 0;
                            }

                            TutorialData.Inst.EnemyHP = hp;
                        }

                        //對自己打斷
                        if (wait.SkillID[0] == 390102 && TutorialData.Inst.EnemyIsRunningSkill)
                        {
                            // Skill 390102 interrupts the enemy's running skill. If the enemy's
                            // first queued release is 190103, its running flag and temporary
                            // shield are cleared. If instead the enemy is charging, the running
                            // and progress flags are cleared. Either case sends a break event. If
                            // neither holds, EnemyIsRunningSkill stays true. With an empty queue,
                            // only the running flag is cleared.
                            if (TutorialData.Inst.EnemyWaittingRelease.Count > 0)
                            {
                                //打斷被自己斷掉
                                if (TutorialData.Inst.EnemyWaittingRelease.ElementAt(0).Value.SkillID[0] == 190103)
                                {
                                    TutorialData.Inst.EnemyIsRunningSkill = false;
                                    TutorialData.Inst.EnemyTmpShield = -1;
                                    tmpShield = -1;
                                    TutorialSimulationEvent.Trigger(
                                        TutorialSimulationEventType.SendPacket,
                                        null,
                                        TargetMethod.TableSkillBreak);
                                }
                                //蓄力InterruptCharging執行中
                                else if (TutorialData.Inst.EnemyIsProgres)
                                {
                                    TutorialData.Inst.EnemyIsRunningSkill = false;
                                    TutorialData.Inst.EnemyIsProgres = false;
                                    TutorialSimulationEvent.Trigger(
                                        TutorialSimulationEventType.SendPacket,
                                        null,
                                        TargetMethod.TableSkillBreak);
                                }
                            }
                            else
                            {
                                TutorialData.Inst.EnemyIsRunningSkill = false;
                            }
                        }

                        // While the enemy is still mid-skill after this hit, the hit reports which
                        // queued skill the enemy is running, so the client can tie the temporary
                        // shield to it.
                        if (TutorialData.Inst.EnemyIsRunningSkill &&
                            TutorialData.Inst.EnemyWaittingRelease.Count > 0)
                        {
                            var nextWait =
                                TutorialData.Inst.EnemyWaittingRelease.ElementAt(0).Value;
                            if (nextWait != null) hit["BeforeTmpShieldSkillID"] = nextWait.SkillID[0];
                        }

                        // After values come from the locals, which match what was written back;
                        // damage to the enemy never changes its power level or percent.
                        hit["AffterHP"] = hp;
                        hit["AffterShield"] = shield;
                        hit["AffterPowerLevel"] = powerLevel;
                        hit["AffterPowerPercent"] = powerPercent;
                        hit["AffterTmpShield"] = tmpShield;
                        break;
                    }
                // Skill types 20 and 24 heal the user; the target of the before/after snapshot is
                // the user, not the enemy.
                case 20:
                case 24: //對己方加血
                    {
                        hit["BeforeMaxHP"] = TutorialData.Inst.UserHPMax;
                        hit["BeforeHP"] = TutorialData.Inst.UserHP;
                        hit["BeforeShield"] = TutorialData.Inst.UserShield;
                        hit["BeforePowerLevel"] = TutorialData.Inst.UserPowerLevel;
                        hit["BeforePowerPercent"] = TutorialData.Inst.UserPowerPercent;
                        hit["BeforeTmpShield"] = TutorialData.Inst.UserTmpShield;

                        hit["AffterMaxHP"] = TutorialData.Inst.UserHPMax;
                        hp = TutorialData.Inst.UserHP;
                        shield = TutorialData.Inst.UserShield;
                        tmpShield = TutorialData.Inst.UserTmpShield;
                        powerLevel = TutorialData.Inst.UserPowerLevel;
                        powerPercent = TutorialData.Inst.UserPowerPercent;
                        // UserPowerPercent may rewrite UserPowerLevel and UserPowerPercent in
                        // TutorialData. That is why the After power fields below read from
                        // TutorialData and not from the locals.
                        UserPowerPercent(powerPercent, powerLevel);
                        // Healing is capped at UserHPMax: HP 90 with AddHP 30 and max 100 ends at
                        // 100; HP 50 ends at 80.
                        if (hp + wait.AddHP > TutorialData.Inst.UserHPMax)
                        {
                            hp = TutorialData.Inst.UserHPMax;
                            TutorialData.Inst.UserHP = TutorialData.Inst.UserHPMax;
                        }
                        else
                        {
                            hp = hp + wait.AddHP;
                            TutorialData.Inst.UserHP = hp;
                        }

                        hit["AffterHP"] = hp;
                        hit["AffterShield"] = shield;
                        hit["AffterPowerLevel"] = TutorialData.Inst.UserPowerLevel;
                        hit["AffterPowerPercent"] = TutorialData.Inst.UserPowerPercent;
                        hit["AffterTmpShield"] = tmpShield;
                        break;
                    }
                // Restores the user's shield by AddHP with no upper cap, and also applies the
                // power change.
                case 21: //恢復己方護盾
                    {
                        hit["BeforeMaxHP"] = TutorialData.Inst.UserHPMax;
                        hit["BeforeHP"] = TutorialData.Inst.UserHP;
                        hit["BeforeShield"] = TutorialData.Inst.UserShield;
                        hit["BeforePowerLevel"] = TutorialData.Inst.UserPowerLevel;
                        hit["BeforePowerPercent"] = TutorialData.Inst.UserPowerPercent;
                        hit["BeforeTmpShield"] = TutorialData.Inst.UserTmpShield;

                        hit["AffterMaxHP"] = TutorialData.Inst.UserHPMax;
                        hp = TutorialData.Inst.UserHP;
                        // Shield restore reuses the AddHP field of the release as the shield
                        // amount.
                        shield = TutorialData.Inst.UserShield + wait.AddHP;
                        tmpShield = TutorialData.Inst.UserTmpShield;
                        powerLevel = TutorialData.Inst.UserPowerLevel;
                        powerPercent = TutorialData.Inst.UserPowerPercent;
                        UserPowerPercent(powerPercent, powerLevel);
                        TutorialData.Inst.UserShield = shield;

                        hit["AffterHP"] = hp;
                        hit["AffterShield"] = shield;
                        hit["AffterPowerLevel"] = TutorialData.Inst.UserPowerLevel;
                        hit["AffterPowerPercent"] = TutorialData.Inst.UserPowerPercent;
                        hit["AffterTmpShield"] = tmpShield;
                        break;
                    }
                // Types 22 and 23 toggle the user's temporary shield. An active one (above 0) is
                // removed and reset to -1. Otherwise AddHP becomes the new temporary shield, and
                // the skill type is stored so EnemyData's damage branch can check for type 23.
                case 22:
                case 23:
                    {//設置戰鬥臨時護盾保護單位
                        hit["BeforeMaxHP"] = TutorialData.Inst.UserHPMax;
                        hit["BeforeHP"] = TutorialData.Inst.UserHP;
                        hit["BeforeShield"] = TutorialData.Inst.UserShield;
                        hit["BeforePowerLevel"] = TutorialData.Inst.UserPowerLevel;
                        hit["BeforePowerPercent"] = TutorialData.Inst.UserPowerPercent;
                        hit["BeforeTmpShield"] = TutorialData.Inst.UserTmpShield;

                        hit["AffterMaxHP"] = TutorialData.Inst.UserHPMax;
                        if (TutorialData.Inst.UserTmpShield > 0)
                        {
                            tmpShield = -1;
                            TutorialData.Inst.UserTmpShield = -1;
                        }
                        else
                        {
                            tmpShield = wait.AddHP;
                            TutorialData.Inst.UserTmpShield = tmpShield;
                            TutorialData.Inst.UserTmpShieldType = skillType;
                        }

                        // HP and shield are reported unchanged; only the temporary shield and
                        // power may differ between Before and After.
                        hp = TutorialData.Inst.UserHP;
                        shield = TutorialData.Inst.UserShield;
                        powerLevel = TutorialData.Inst.UserPowerLevel;
                        powerPercent = TutorialData.Inst.UserPowerPercent;
                        UserPowerPercent(powerPercent, powerLevel);

                        hit["AffterHP"] = hp;
                        hit["AffterShield"] = shield;
                        hit["AffterPowerLevel"] = TutorialData.Inst.UserPowerLevel;
                        hit["AffterPowerPercent"] = TutorialData.Inst.UserPowerPercent;
                        hit["AffterTmpShield"] = tmpShield;
                        break;
                    }
            }

            // Exactly one hit result is sent per step.
            hitResult.Add(hit);

            // SkillLevel comes from SkillID[2], so every release's SkillID needs at least three
            // entries. ReleaseAccount is the user's own account because the user cast this skill.
            var hitObj = new JObject
            {
                ["ReleaseID"] = wait.ReleaseID,
                ["SkillID"] = wait.SkillID[0],
                ["BuffID"] = -1,
                ["SkillLevel"] = wait.SkillID[2],
                ["ReleaseAccount"] = CacheData.Inst.SelfInfo.Account,
                ["HitNumber"] = number,
                ["HitResult"] = hitResult,
                ["TimeArgs"] = time,
                ["TotalTimeArgs"] = time
            };
            var step = new JObject();
            // step Account names the side the hit lands on. Damage lands on "Faker", the same
            // account EnemyData uses as the enemy's ReleaseAccount; heals, shields and temporary
            // shields land on the user.
            switch (skillType)
            {
                case 10:
                    step["Account"] = "Faker";
                    step["HitMode"] = "Damage";
                    hitObj["HitIsEnd"] = true;
                    break;
                case 20:
                case 21:
                case 24:
                    {
                        step["HitMode"] = "Increase";
                        step["Account"] = CacheData.Inst.SelfInfo.Account;
                        hitObj["HitIsEnd"] = true;
                        break;
                    }
                case 22:
                case 23:
                    {
                        step["HitMode"] = "TmpShield";
                        step["Account"] = CacheData.Inst.SelfInfo.Account;
                        // A temporary-shield hit is sent with HitIsEnd false; every other type
                        // ends its hit sequence here.
                        hitObj["HitIsEnd"] = false;
                        break;
                    }
            }

            step["HitStatus"] = hitStatus;
            step["SkillHit"] = hitObj;
            // The release-finish event is scheduled only once while UserIsWaittingHitFinish is
            // false. The flag is set here and not cleared in this class. The event carries the
            // channel span as its delay and the release ID so the matching release can be
            // finished.
            if (!TutorialData.Inst.UserIsWaittingHitFinish)
            {
                TutorialData.Inst.UserIsWaittingHitFinish = true;
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.UserSkillReleaseFinish, null,
                    TargetMethod.TutorialStart, time: delayTime, releaseID: wait.ReleaseID);
            }

            return step;
        }

        /// <summary>
        /// 怪物戰鬥資料
        /// </summary>
        private JObject EnemyData()
        {
            // Mirrors UserData with roles swapped: the enemy's first queued release acts on the
            // user or on the enemy itself. ElementAt(0) throws if EnemyWaittingRelease is empty.
            var wait = TutorialData.Inst.EnemyWaittingRelease.ElementAt(0).Value;
            var skill = SkillTable.Inst.FindDataByID(wait.SkillID[0]);
            var time = new JArray();
            var now = global::System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            time.Add(now);
            time.Add(0);
            time.Add(now);
            var number = 1;
            var skillType = 0;
            var delayTime = 0;
            if (skill != null)
            {
                if (skill.CHANNELING_SKILL.Count > 0)
                {
                    number = skill.CHANNELING_SKILL.Count;
                    // Same channel rule as the user side: hit count is the entry count, and delay
                    // is the last entry's third field minus the first's.
                    delayTime = skill.CHANNELING_SKILL[skill.CHANNELING_SKILL.Count - 1][2] - skill.CHANNELING_SKILL[0][2];
                }

                skillType = skill.SKILL_TYPE;
            }

            var hitResult = new JArray();
            var hit = new JObject();
            var hp = 0;
            var shield = 0;
            var tmpShield = -1;
            var powerLevel = 0;
            var powerPercent = 0;
            // powerSum accumulates the drain that an enemy attack applies to the user's power.
            var powerSum = 0;
            var hitStatus = -1;
            switch (skillType)
            {
                // The enemy hits the user. Unlike the user's attack, this also drains the user's
                // power before damage is applied.
                case 10: // 對敵方扣血 (對單一目標扣血)
                    {
                        hit["BeforeMaxHP"] = TutorialData.Inst.UserHPMax;
                        hit["BeforeHP"] = TutorialData.Inst.UserHP;
                        hit["BeforeShield"] = TutorialData.Inst.UserShield;
                        hit["BeforePowerLevel"] = TutorialData.Inst.UserPowerLevel;
                        hit["BeforePowerPercent"] = TutorialData.Inst.UserPowerPercent;
                        hit["BeforeTmpShield"] = TutorialData.Inst.UserTmpShield;
                        hit["AffterMaxHP"] = TutorialData.Inst.UserHPMax;
                        hp = TutorialData.Inst.UserHP;
                        shield = TutorialData.Inst.UserShield;
                        tmpShield = TutorialData.Inst.UserTmpShield;
                        powerLevel = TutorialData.Inst.UserPowerLevel;
                        powerPercent = TutorialData.Inst.UserPowerPercent;
                        powerSum = 0;
                        // skill is non-null here because skillType can only be 10 when the lookup
                        // succeeded. ENEMY_ENERGY_FLUCTUATIONS are summed as-is, without the
                        // division by 100 used in UserPowerPercent.
                        foreach (var power in skill.ENEMY_ENERGY_FLUCTUATIONS)
                        {
                            powerSum += power;
                        }

                        // A positive drain lowers the percent and borrows one level when it goes
                        // negative. Example: level 2, percent 20 and drain 50 give -30, so the
                        // result is level 1, percent 70. Dropping below level 0 sets level 1 and
                        // percent 0.
                        if (powerSum > 0)
                        {
                            powerPercent = powerPercent - powerSum;
                            if (powerPercent < 0)
                            {
                                powerPercent = 100 + powerPercent;
                                powerLevel = powerLevel - 1;
                                if (powerLevel < 0)
                                {
                                    powerLevel = 1;
                                    powerPercent = 0;
                                }
                            }
                            TutorialData.Inst.UserPowerLevel = powerLevel;
                            TutorialData.Inst.UserPowerPercent = powerPercent;
                        }
                        // UserTmpShieldType is written by the 22/23 case in UserData; type 23
                        // makes a penetrating hit pass on its full attack.
                        var isShield = TutorialData.Inst.UserTmpShieldType == 23;
                        //戰鬥臨時護盾
                        if (TutorialData.Inst.UserTmpShield > 0 && isShield &&
                            wait.Attack <= TutorialData.Inst.UserTmpShield)
                        {
                            // The user's temporary shield absorbs the whole attack; HP and shield
                            // stay as they were, but the power drain above has already been
                            // applied.
                            hitStatus = 6;
                        }
                        else if (TutorialData.Inst.UserTmpShield > 0)
                        {
                            // Same split as the user side: type 23 passes on the full attack and
                            // drops the shield to 0, while other types pass on only the part above
                            // the shield.
                            var nowAttact = isShield
                                ? wait.Attack
                                : wait.Attack - TutorialData.Inst.UserTmpShield;
                            tmpShield = isShield ? 0 : tmpShield - wait.Attack;
                            if (tmpShield > 0)
                            {
                                TutorialData.Inst.UserTmpShield = tmpShield;
                            }
                            else
                            {
                                if (TutorialData.Inst.UserShield > 0)
                                {
                                    // Overflow from the user's shield spills into HP, clamped at
                                    // 0, for example shield 10 and nowAttact 25 leave shield 0 and
                                    // take 15 from HP.
                                    shield = shield - nowAttact;
                                    TutorialData.Inst.UserShield = Mathf.Max(shield, 0);
                                    if (shield < 0)
                                    {
                                        hp = hp + shield;
                                        shield = 0;
                                        if (hp < 0)
                                        {
                                            hp = 0;
                                        }

                                        TutorialData.Inst.UserHP = hp;
                                    }
                                }
                                else
                                {
                                    hp = hp - nowAttact;
                                    if (hp < 0)
                                    {
                                        hp = 0;
                                    }

                                    TutorialData.Inst.UserHP = hp;
                                }

                                // The user's temporary shield is broken, so it is reset to -1
                                // before checking whether the user was mid-skill.
                                tmpShield = -1;
                                TutorialData.Inst.UserTmpShield = -1;
                                //打斷被打斷
                                if (TutorialData.Inst.UserIsRunningSkill)
                                {
                                    // A break cancels the user's running skill. The next queued
                                    // skill is reported as BeforeTmpShieldSkillID. A break event
                                    // is sent only if that skill is 190103 or the user is
                                    // charging; the latter also clears the charging flag.
                                    TutorialData.Inst.UserIsRunningSkill = false;
                                    if (TutorialData.Inst.UserWaittingRelease.Count > 0)
                                    {
                                        var nextWait = TutorialData.Inst.UserWaittingRelease.ElementAt(0).Value;
                                        hit["BeforeTmpShieldSkillID"] = nextWait.SkillID[0];
                                        //打斷 190103
                                        if (nextWait.SkillID[0] == 190103)
                                        {
                                            TutorialData.Inst.UserTmpShield = -1;
                                            tmpShield = -1;
                                            hit["BeforeTmpShieldSkillID"] = 190103;
                                            TutorialSimulationEvent.Trigger(
                                                TutorialSimulationEventType.SendPacket,
                                                null,
                                                TargetMethod.TableSkillBreak, true);
                                        }
                                        //蓄力InterruptCharging執行中
                                        else if (TutorialData.Inst.UserIsProgres)
                                        {
                                            TutorialData.Inst.UserIsProgres = false;
                                            TutorialSimulationEvent.Trigger(
                                                TutorialSimulationEventType.SendPacket,
                                                null,
                                                TargetMethod.TableSkillBreak, true);
                                        }
                                    }
                                }
                                else
                                {
                                    // If the user was not mid-skill, the broken shield alone still
                                    // sends a break event. All user-side break events pass true as
                                    // an extra argument, unlike the enemy-side ones in UserData.
                                    TutorialSimulationEvent.Trigger(
                                        TutorialSimulationEventType.SendPacket,
                                        null,
                                        TargetMethod.TableSkillBreak, true);
                                }

                            }
                        }
                        else if (TutorialData.Inst.UserShield > 0)
                        {
                            // No temporary shield: the attack hits the user's shield first, and
                            // any negative remainder comes off HP.
                            shield = shield - wait.Attack;
                            TutorialData.Inst.UserShield = Mathf.Max(shield, 0);
                            if (shield < 0)
                            {
                                hp = hp + shield;
                                shield = 0;
                                if (hp < 0)
                                {
                                    hp = 0;
                                }

                                TutorialData.Inst.UserHP = hp;
                            }
                        }
                        else
                        {
                            // No shields at all, so the full attack reduces user HP, clamped at 0.
                            hp = hp - wait.Attack;
                            if (hp < 0)
                            {
                                hp = 0;
                            }

                            TutorialData.Inst.UserHP = hp;
                        }

                        //對自己打斷
                        if (wait.SkillID[0] == 390102 && TutorialData.Inst.UserIsRunningSkill)
                        {
                            if (TutorialData.Inst.UserWaittingRelease.Count > 0)
                            {
                                //打斷被自己斷掉
                                if (TutorialData.Inst.UserWaittingRelease.ElementAt(0).Value.SkillID[0] == 190103)
                                {
                                    TutorialData.Inst.UserIsRunningSkill = false;
                                    TutorialData.Inst.UserTmpShield = -1;
                                    tmpShield = -1;
                                    TutorialSimulationEvent.Trigger(
                                        TutorialSimulationEventType.SendPacket,
                                        null,
                                        TargetMethod.TableSkillBreak, true);
                                }
                                //蓄力InterruptCharging執行中
                                else if (TutorialData.Inst.UserIsProgres)
                                {
                                    TutorialData.Inst.UserIsRunningSkill = false;
                                    TutorialData.Inst.UserIsProgres = false;
                                    TutorialSimulationEvent.Trigger(
                                        TutorialSimulationEventType.SendPacket,
                                        null,
                                        TargetMethod.TableSkillBreak, true);
                                }
                            }
                            else
                            {
                                TutorialData.Inst.UserIsRunningSkill = false;
                            }
                        }

                        // There is no queue-count check here, so UserWaittingRelease must be
                        // non-empty whenever UserIsRunningSkill is still true at this point, or
                        // ElementAt(0) throws.
                        if (TutorialData.Inst.UserIsRunningSkill)
                        {
                            var nextWait =
                                TutorialData.Inst.UserWaittingRelease.ElementAt(0).Value;
                            hit["BeforeTmpShieldSkillID"] = nextWait.SkillID[0];
                        }
                        // After power fields use the locals, which carry the drain computed above
                        // even when no drain was applied.
                        hit["AffterHP"] = hp;
                        hit["AffterShield"] = shield;
                        hit["AffterPowerLevel"] = powerLevel;
                        hit["AffterPowerPercent"] = powerPercent;
                        hit["AffterTmpShield"] = tmpShield;
                        break;
                    }
                // The enemy heals itself, capped at EnemyHPMax. The enemy side has no power
                // adjustment, so the After power fields match the Before ones.
                case 20:
                case 24: //對己方加血
                    {
                        hit["BeforeMaxHP"] = TutorialData.Inst.EnemyHPMax;
                        hit["BeforeHP"] = TutorialData.Inst.EnemyHP;
                        hit["BeforeShield"] = TutorialData.Inst.EnemyShield;
                        hit["BeforePowerLevel"] = TutorialData.Inst.EnemyPowerLevel;
                        hit["BeforePowerPercent"] = TutorialData.Inst.EnemyPowerPercent;
                        hit["BeforeTmpShield"] = TutorialData.Inst.EnemyTmpShield;

                        hit["AffterMaxHP"] = TutorialData.Inst.EnemyHPMax;
                        hp = TutorialData.Inst.EnemyHP;
                        shield = TutorialData.Inst.EnemyShield;
                        tmpShield = TutorialData.Inst.EnemyTmpShield;
                        powerLevel = TutorialData.Inst.EnemyPowerLevel;
                        powerPercent = TutorialData.Inst.EnemyPowerPercent;
                        if (hp + wait.AddHP > TutorialData.Inst.EnemyHPMax)
                        {
                            hp = TutorialData.Inst.EnemyHPMax;
                            TutorialData.Inst.EnemyHP = TutorialData.Inst.EnemyHPMax;
                        }
                        else
                        {
                            hp = hp + wait.AddHP;
                            TutorialData.Inst.EnemyHP = hp;
                        }

                        hit["AffterHP"] = hp;
                        hit["AffterShield"] = shield;
                        hit["AffterPowerLevel"] = powerLevel;
                        hit["AffterPowerPercent"] = powerPercent;
                        hit["AffterTmpShield"] = tmpShield;
                        break;
                    }
                // Restores the enemy's shield by AddHP with no cap.
                case 21: //恢復己方護盾
                    {
                        hit["BeforeMaxHP"] = TutorialData.Inst.EnemyHPMax;
                        hit["BeforeHP"] = TutorialData.Inst.EnemyHP;
                        hit["BeforeShield"] = TutorialData.Inst.EnemyShield;
                        hit["BeforePowerLevel"] = TutorialData.Inst.EnemyPowerLevel;
                        hit["BeforePowerPercent"] = TutorialData.Inst.EnemyPowerPercent;
                        hit["BeforeTmpShield"] = TutorialData.Inst.EnemyTmpShield;

                        hit["AffterMaxHP"] = TutorialData.Inst.EnemyHPMax;
                        hp = TutorialData.Inst.EnemyHP;
                        shield = TutorialData.Inst.EnemyShield + wait.AddHP;
                        tmpShield = TutorialData.Inst.EnemyTmpShield;
                        powerLevel = TutorialData.Inst.EnemyPowerLevel;
                        powerPercent = TutorialData.Inst.EnemyPowerPercent;
                        TutorialData.Inst.EnemyShield = shield;

                        hit["AffterHP"] = hp;
                        hit["AffterShield"] = shield;
                        hit["AffterPowerLevel"] = powerLevel;
                        hit["AffterPowerPercent"] = powerPercent;
                        hit["AffterTmpShield"] = tmpShield;
                        break;
                    }
                // Toggles the enemy's temporary shield. An active one is removed. Otherwise AddHP
                // becomes the shield and the type is stored for UserData's damage branch.
                case 22:
                case 23://設置戰鬥臨時護盾保護單位
                    {
                        hit["BeforeMaxHP"] = TutorialData.Inst.EnemyHPMax;
                        hit["BeforeHP"] = TutorialData.Inst.EnemyHP;
                        hit["BeforeShield"] = TutorialData.Inst.EnemyShield;
                        hit["BeforePowerLevel"] = TutorialData.Inst.EnemyPowerLevel;
                        hit["BeforePowerPercent"] = TutorialData.Inst.EnemyPowerPercent;
                        hit["BeforeTmpShield"] = TutorialData.Inst.EnemyTmpShield;

                        hit["AffterMaxHP"] = TutorialData.Inst.EnemyHPMax;
                        if (TutorialData.Inst.EnemyTmpShield > 0)
                        {
                            tmpShield = -1;
                            TutorialData.Inst.EnemyTmpShield = -1;
                        }
                        else
                        {
                            tmpShield = wait.AddHP;
                            TutorialData.Inst.EnemyTmpShield = tmpShield;
                            TutorialData.Inst.EnemyTmpShieldType = skillType;
                        }

                        hp = TutorialData.Inst.EnemyHP;
                        shield = TutorialData.Inst.EnemyShield;
                        powerLevel = TutorialData.Inst.EnemyPowerLevel;
                        powerPercent = TutorialData.Inst.EnemyPowerPercent;
                        hit["AffterHP"] = hp;
                        hit["AffterShield"] = shield;
                        hit["AffterPowerLevel"] = powerLevel;
                        hit["AffterPowerPercent"] = powerPercent;
                        hit["AffterTmpShield"] = tmpShield;
                        break;
                    }
            }

            hitResult.Add(hit);

            // ReleaseAccount is "Faker" because the enemy cast this skill; the rest of the fields
            // follow the same layout as the user side.
            var hitObj = new JObject
            {
                ["ReleaseID"] = wait.ReleaseID,
                ["SkillID"] = wait.SkillID[0],
                ["BuffID"] = -1,
                ["SkillLevel"] = wait.SkillID[2],
                ["ReleaseAccount"] = "Faker",
                ["HitNumber"] = number,
                ["HitResult"] = hitResult,
                ["TimeArgs"] = time,
                ["TotalTimeArgs"] = time
            };
            var step = new JObject();
            // As on the user side, Account is the side receiving the hit: the user for damage,
            // "Faker" for the enemy's self-targeted skills.
            switch (skillType)
            {
                case 10:
                    step["Account"] = CacheData.Inst.SelfInfo.Account;
                    step["HitMode"] = "Damage";
                    hitObj["HitIsEnd"] = true;
                    break;
                case 20:
                case 21:
                case 24:
                    {
                        step["HitMode"] = "Increase";
                        step["Account"] = "Faker";
                        hitObj["HitIsEnd"] = true;
                        break;
                    }
                case 22:
                case 23:
                    {
                        step["HitMode"] = "TmpShield";
                        step["Account"] = "Faker";
                        hitObj["HitIsEnd"] = false;
                        break;
                    }
            }

            step["HitStatus"] = hitStatus;
            step["SkillHit"] = hitObj;
            // The enemy's release-finish event is scheduled once, gated by
            // EnemyIsWaittingHitFinish, with the channel span as its delay.
            if (!TutorialData.Inst.EnemyIsWaittingHitFinish)
            {
                TutorialData.Inst.EnemyIsWaittingHitFinish = true;
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.EnemySkillReleaseFinish, null,
                    TargetMethod.TutorialStart, time: delayTime, releaseID: wait.ReleaseID);
            }

            return step;
        }

        //信仰值設置
        private void UserPowerPercent(int afterPowerPercent, int afterPowerLevel)
        {
            // Reads the user's first queued release again, so it must be the same release the
            // caller is processing. It changes TutorialData only when the summed self-energy
            // change is positive. The parameters are the caller's current power values and are
            // overwritten locally.
            var wait = TutorialData.Inst.UserWaittingRelease.ElementAt(0).Value;
            var skill = SkillTable.Inst.FindDataByID(wait.SkillID[0]);
            // The ratio comes from the release's SelectCount used as an index into the table,
            // divided by 100: index 2 gives 1.0 and index 4 gives 2.0. A SelectCount outside 0..16
            // throws.
            var ratio = (float)new int[]
                    { 0, 1, 100, 150, 200, 250, 300, 350, 400, 450, 500, 550, 600, 650, 700, 750, 800 }[wait.SelectCount] /
                100;
            var powerSum = 0;
            // The ratio scales the current percent only in this one tutorial step; elsewhere the
            // percent is used unscaled.
            if (CacheData.Inst.TutorialPart2Status == TutorialPart2Status.HallDoneGuideStep2)
            {
                afterPowerPercent = (int)(afterPowerPercent * ratio);
            }
            // Each fluctuation is integer-divided by 100 before summing, so 250 adds 2 and 99 adds
            // 0.
            foreach (var power in skill.SELF_ENERGY_FLUCTUATIONS)
            {
                powerSum += power / 100;
            }

            // When the sum is 0 or less nothing is written back, and any ratio scaling above is
            // discarded too.
            if (powerSum > 0)
            {
                afterPowerPercent = afterPowerPercent + powerSum;
                // A negative result borrows one level; falling below level 0 sets level 1 and
                // percent 0.
                if (afterPowerPercent < 0)
                {
                    afterPowerPercent = 100 + afterPowerPercent;
                    afterPowerLevel = afterPowerLevel - 1;
                    if (afterPowerLevel < 0)
                    {
                        afterPowerLevel = 1;
                        afterPowerPercent = 0;
                    }
                    TutorialData.Inst.UserPowerLevel = afterPowerLevel;
                    TutorialData.Inst.UserPowerPercent = afterPowerPercent;
                }
                else if (afterPowerPercent >= 100)
                {
                    // Overflow carries one level: level 2, percent 90 and a gain of 30 give 120,
                    // so level 3, percent 20. Going above level 4 caps at level 4 with percent
                    // 100.
                    afterPowerPercent = afterPowerPercent - 100;
                    afterPowerLevel = afterPowerLevel + 1;
                    if (afterPowerLevel > 4)
                    {
                        afterPowerLevel = 4;
                        afterPowerPercent = 100;
                    }
                    TutorialData.Inst.UserPowerLevel = afterPowerLevel;
                    TutorialData.Inst.UserPowerPercent = afterPowerPercent;
                }
                else
                {
                    // The result stayed within 0..99, so the level is kept and only the new
                    // percent changes.
                    TutorialData.Inst.UserPowerLevel = afterPowerLevel;
                    TutorialData.Inst.UserPowerPercent = afterPowerPercent;
                }
            }
        }
    }
}
