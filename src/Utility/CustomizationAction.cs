/*
 * Drives the Spine playback for one character's skill UI: a casting pose (start, then loop),
 * attack acts, channelled loops and shields, each picked from skin and skill-table data.
 * CastingAction, SkillAction and Shield are the entry points. Each one resets the mode flags and
 * bumps loopVersion, so delayed work from an earlier request can tell it was superseded. Animation
 * names are built as target_action plus a suffix, and a missing animation goes to FailAnimation.
 * Shields and channelled loops end when endShieldTimer calls EndShield, which plays the stored
 * closeAnimationName; an act marked busy blocks that ending until IsActPlaying sees it finished.
 */
using Spine;
using Spine.Unity;
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Utility.Other;
using Utility.Singleton;
using static Utility.CharacterClass;
using System.Linq;

namespace Utility
{
    /// <summary>
    /// Keeps per-request mode flags (casting, skill, shield, loop) that completion callbacks check
    /// again later, because Spine Complete handlers and timers fire after later calls may have
    /// switched modes.
    /// </summary>
    public class CustomizationAction : CustomizationActionBase, CustomizationActionInterface
    {
        /// <summary>
        /// When true, acts started by SkillAction are marked busy until they complete.
        /// </summary>
        public bool UseActQueue { get; set; } = false;

        /// <summary>
        /// True while a non-interruptible Act window is in flight.
        /// </summary>
        public bool IsActPlaying
        {
            get
            {
                // Busy state is cleared lazily here. Once the base class reports that actEntry no
                // longer plays on the skill track, reading this property resets the flag. Callers
                // such as EndShield then see a finished act as not busy, even if its Complete
                // handler has not run.
                if (isActPlaying)
                {
                    if (!IsSkillTrackPlaying(actEntry)) ClearActBusy();
                }

                return isActPlaying;
            }
        }

        /// <summary>True when the current request visibly entered skill playback.</summary>
        public bool ActionStarted => actionStarted;

        /// <summary>
        /// Invoked once when the busy Act finishes, before the default
        /// animation end/hide sequence runs. Return true to skip that
        /// sequence.
        /// </summary>
        public Func<bool> OnActComplete;

        /// <summary>
        /// Player side, "1p" or otherwise. Shield and the completion handlers read the value stored
        /// by the last CastingAction or SkillAction.
        /// </summary>
        private string target = null;
        private bool isCasting = false;
        private bool isSkillCasting = false;
        private bool isShieldCasting = false;
        private bool isLoop = false;
        /// <summary>
        /// Generation counter, bumped by every entry point and by each LoopActionAtk start. A loop
        /// sequence fires its next act only while the value it captured is still current.
        /// </summary>
        private int loopVersion = 0;
        private bool isActPlaying = false;
        /// <summary>
        /// Track entry of the busy act. It is compared by reference in the Complete handler, so a
        /// stale entry that finishes cannot clear a newer act's busy state.
        /// </summary>
        private TrackEntry actEntry = null;
        private bool actionStarted = false;
        /// <summary>
        /// End animation of the current channelled loop or shield. ActionAtkLoop and ActionShield
        /// set it, and EndShield plays it.
        /// </summary>
        private string closeAnimationName = "";
        /// <summary>
        /// Delayed call to EndShield. It is stopped when an attack starts, on Reset and on
        /// DestroyByReleaseID.
        /// </summary>
        private readonly PlaybackTimer endShieldTimer = new PlaybackTimer();

        public void Initialize()
        {
            InitializeUI();
        }

        /// <summary>
        /// Plays target_cast_time_start once, then target_cast_time_loop on repeat; for example
        /// target "2p" gives "2p_cast_time_start" and "2p_cast_time_loop". The casting asset is set
        /// from target before the lookup, so HasAnimation checks the matching data.
        /// </summary>
        public void CastingAction(int skillID, int releaseID, string target, string layer)
        {
            ResetSkill();
            ClearActBusy();
            actionStarted = false;

            isCasting = true;
            // Invalidates any LoopActionAtk sequence that is still running.
            loopVersion++;
            isSkillCasting = false;
            isShieldCasting = false;

            this.target = target;

            SetSkillID(skillID);
            SetReleaseID(releaseID);
            SetCastingDataAsset(target);

            var startAnimation = target + "_cast_time_start";
            var animation_loop = target + "_cast_time_loop";

            if (HasAnimation(startAnimation))
            {
                HideSkill();
                ShowCasting();
                ShowCanvas();

                ResetCasting();

                // Set only after the start animation is found; if it is missing, ActionStarted
                // stays false.
                actionStarted = true;
                GetSpineCasting().AnimationState.SetAnimation(0, startAnimation, false).Complete += delegate
                {
                    // The loop is checked only when the start completes. A missing loop leaves the
                    // start's final frame on screen and reports the failure.
                    if (HasAnimation(animation_loop))
                    {
                        ResetCasting();
                        GetSpineCasting().AnimationState.SetAnimation(0, animation_loop, true);
                    }
                    else
                    {
                        FailAnimation(animation_loop);
                    }
                };

                return;
            }

            FailAnimation(startAnimation);
        }

        /// <summary>
        /// Looks up SHOOT_ACT for skillID in the 1p or opponent skin, then picks a playback style
        /// from the skill table: channelled loop, timed repeats or a single act. It returns
        /// silently, showing nothing, when the skin has no entry for the skill or the act name is
        /// empty.
        /// </summary>
        public void SkillAction(int skillID, int releaseID, string target)
        {
            ClearActBusy();
            actionStarted = false;
            isCasting = false;
            isSkillCasting = true;
            loopVersion++;
            isShieldCasting = false;

            this.target = target;

            string action = "";
            // Any target other than "1p" reads the non-player skin info.
            if (target == "1p")
            {
                var skinInfo = GameSkinCacheData.Inst.GetSkinInfo(true);
                var skeleton = skinInfo?.SkillSkeletonInfo.Find(x => x.ID == skillID);
                if (skeleton == null) return;

                action = skeleton.SHOOT_ACT;
            }
            else
            {
                var skinInfo = GameSkinCacheData.Inst.GetSkinInfo(false);
                var skeleton = skinInfo?.SkillSkeletonInfo.Find(x => x.ID == skillID);
                if (skeleton == null) return;

                action = skeleton.SHOOT_ACT;
            }

            if (string.IsNullOrEmpty(action)) return;

            SetSkillID(skillID);
            SetReleaseID(releaseID);
            SetSkeletonDataAsset(target);

            SkillClass data = SkillTable.Inst.FindDataByID(skillID);
            var duration_count = data.CHANNELING_SKILL.Count;
            var skill_type = data.SKILL_TYPE;

            switch (skill_type)
            {
                // Skill types 22 and 23 play nothing here; Shield handles them.
                case 22:
                case 23:
                    // Shield-type skills use Shield() instead.
                    break;
                default:
                    {
                        if (action.Contains("loop"))
                        {
                            int duration = 0;
                            if (data.CHANNELING_SKILL.Count > 0)
                            {
                                // Channel duration is the second value of the last
                                // CHANNELING_SKILL entry. For entries [a, 800] and [b, 2000] it is
                                // 2000 ms before EndShield plays the finish animation.
                                duration = data.CHANNELING_SKILL[duration_count - 1][1];
                                // Names are target_action_start, _loop and _finish; for example
                                // "1p" with "act_loop01" gives "1p_act_loop01_start".
                                ActionAtkLoop(target + "_" + action + "_start", target + "_" + action + "_loop", target + "_" + action + "_finish", duration);
                            }
                            else
                            {
                                // A loop act with no channel data falls back to the single act01
                                // animation, marked busy when UseActQueue is on.
                                action = "act01";
                                ActionAtk(target + "_" + action, true, true);
                            }
                        }
                        else
                        {
                            var durations = new List<int>();
                            // Two skill IDs repeat the act at the times listed in
                            // CHANNELING_SKILL; all other IDs play it once.
                            switch (skillID)
                            {
                                case 400703:
                                    foreach (var duration in data.CHANNELING_SKILL)
                                    {
                                        // Each entry's second value is a cumulative time in ms
                                        // from the start of the sequence.
                                        durations.Add(duration[1]);
                                    }
                                    LoopActionAtk(target + "_" + action, durations).Forget();
                                    break;
                                case 401301:
                                    foreach (var duration in data.CHANNELING_SKILL)
                                    {
                                        // This skill fires each repeat 500 ms earlier, so entries
                                        // of 1000 and 2000 become 500 and 1500.
                                        durations.Add(duration[1] - 500);
                                    }
                                    LoopActionAtk(target + "_" + action, durations).Forget();
                                    break;
                                default:
                                    // Only this single-act path and the act01 fallback pass
                                    // markBusy.
                                    ActionAtk(target + "_" + action, true, true);
                                    break;
                            }
                        }
                        break;
                    }
            }
        }

        public void EndAction(int skillID, string animation)
        {
        }

        /// <summary>
        /// Plays a start/loop/finish shield for skill types 22 and 23 and schedules EndShield after
        /// duration ms. The animation names come from the skin's SHOOT_ACT for skillID.
        /// </summary>
        public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int skillID, int releaseID, bool isAudio)
        {
            ClearActBusy();
            actionStarted = false;
            isCasting = false;
            isSkillCasting = false;
            isShieldCasting = true;
            loopVersion++;

            string shoot_act = "";
            // Uses the target stored by the last CastingAction or SkillAction, since Shield takes
            // no target parameter.
            if (target == "1p")
            {
                var skinInfo = GameSkinCacheData.Inst.GetSkinInfo(true);
                var skeleton = skinInfo?.SkillSkeletonInfo.Find(x => x.ID == skillID);
                if (skeleton == null) return;

                shoot_act = skeleton.SHOOT_ACT;
            }
            else
            {
                var skinInfo = GameSkinCacheData.Inst.GetSkinInfo(false);
                var skeleton = skinInfo?.SkillSkeletonInfo.Find(x => x.ID == skillID);
                if (skeleton == null) return;

                shoot_act = skeleton.SHOOT_ACT;
            }

            if (shoot_act == null) return;

            SetSkillID(skillID);
            SetReleaseID(releaseID);
            SetSkeletonDataAsset(target);

            SkillClass data = SkillTable.Inst.FindDataByID(skillID);
            var skill_type = data.SKILL_TYPE;

            switch (skill_type)
            {
                case 22:
                case 23:
                    {
                        if (!shoot_act.Contains("loop"))
                        {
                            // A non-loop act is replaced by the act_loop01 set, so a shield always
                            // has start, loop and finish names.
                            shoot_act = "act_loop01";
                        }
                        ActionShield(target + "_" + shoot_act + "_start", target + "_" + shoot_act + "_loop", target + "_" + shoot_act + "_finish", duration);
                        break;
                    }
            }
        }

        /// <summary>
        /// Plays closeAnimationName and, when it completes, returns to idle only if shield mode is
        /// still set. A CastingAction or SkillAction in the meantime clears isShieldCasting, which
        /// skips the hide and the Idle event.
        /// </summary>
        public void EndShield()
        {
            // A busy act is left to finish on its own; this timed end is dropped, not retried.
            if (IsActPlaying) return;

            if (HasSkillAnimation(closeAnimationName))
            {
                ResetSkill();
                GetSpineSkill().AnimationState.SetAnimation(0, closeAnimationName, false).Complete += delegate
                {
                    if (isShieldCasting)
                    {
                        isShieldCasting = false;
                        HideSkill();
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, skillID: 0, releaseID: GetReleaseID(), target: target);
                        HideCanvas();
                    }
                };
            }
            else
            {
                FailAnimation(closeAnimationName);
            }
        }

        /// <summary>
        /// Tears down only when releaseID matches the current release. The callback runs before the
        /// timer stops and the UI is destroyed.
        /// </summary>
        public void DestroyByReleaseID(int releaseID, Action cb = null)
        {
            if (GetReleaseID() == releaseID)
            {
                ClearActBusy();
                cb?.Invoke();
                endShieldTimer.Stop();
                DestroyUI(releaseID);
            }
        }

        public void Clear()
        {
            ClearConfig();
        }

        /// <summary>
        /// Hides the skill UI only when a timed loop sequence was running.
        /// </summary>
        public void Reset()
        {
            ClearActBusy();
            if (isLoop)
            {
                HideSkill();
                HideCanvas();

                isLoop = false;
            }
            ResetConfig();
            endShieldTimer.Stop();
        }

        public void CheckUltimate()
        {
        }

        public void UltimateEnd()
        {
        }

        public void StopEndAnimation()
        {
        }

        public void SetAnimtaionTimeScale(float timeScale)
        {
            SetTimeScale(timeScale);
        }

        private void ClearActBusy()
        {
            isActPlaying = false;
            actEntry = null;
        }

        /// <summary>
        /// Fires the act at each cumulative time in durations; with [1000, 2500, 4000] it waits
        /// 1000, 1500 and 1500 ms. Only the last call passes autoEnd, so the UI stays up between
        /// repeats, and no call marks busy. Each wait finishes before the version check, so a
        /// superseded sequence keeps waiting but plays nothing more.
        /// </summary>
        private async UniTaskVoid LoopActionAtk(string animation, List<int> durations)
        {
            isLoop = true;
            // Incrementing here also invalidates any earlier sequence.
            int version = ++loopVersion;

            // The delays are cancelled when this component's GameObject is destroyed.
            CancellationToken ct = this.GetCancellationTokenOnDestroy();

            // On empty input isLoop stays true until Reset or a busy act clears it.
            if (durations == null || durations.Count == 0) return;

            actionStarted = true;
            int previousDuration = 0;
            for (int index = 0; index < durations.Count; index++)
            {
                int currentDuration = durations[index];
                int delayMs = currentDuration - previousDuration;

                // Wait for this segment to finish before triggering the next animation.
                await PlaybackTimer.Delay(delayMs, ct);

                previousDuration = currentDuration;
                // Stops firing once Reset or a busy act has cleared isLoop, or once a newer
                // request has bumped loopVersion.
                if (isLoop && version == loopVersion)
                {
                    bool isFinalAction = index == durations.Count - 1;
                    ActionAtk(animation, isFinalAction);
                }
            }
        }

        /// <summary>
        /// Plays one attack animation on track 0. With autoEnd, completion hides the skill and
        /// fires Idle unless the owner's current states contain a fixed marker. With markBusy
        /// (honoured only when UseActQueue is on), the act is tracked in actEntry until it
        /// completes.
        /// </summary>
        private void ActionAtk(string animation, bool autoEnd = true, bool markBusy = false)
        {
            // Busy marking only applies when the act queue is enabled.
            markBusy = markBusy && UseActQueue;

            if (HasSkillAnimation(animation))
            {
                HideCasting();
                ShowSkill();
                ResetSkill();
                ShowCanvas();

                actionStarted = true;
                // An attack takes over, cancelling a pending shield end.
                endShieldTimer.Stop();
                if (markBusy)
                {
                    // A busy act also cancels any loop sequence.
                    isLoop = false;
                }

                var entry = GetSpineSkill().AnimationState.SetAnimation(0, animation, false);
                isActPlaying = markBusy;
                actEntry = markBusy ? entry : null;

                entry.Complete += delegate
                {
                    // Only the entry that is still actEntry clears busy and invokes OnActComplete;
                    // a true return skips the hide below.
                    if (markBusy && actEntry == entry)
                    {
                        ClearActBusy();
                        if (OnActComplete != null && OnActComplete()) return;
                    }

                    if (autoEnd)
                    {
                        // Targets other than "1p" and "2p" leave the states empty, so the hide
                        // always runs for them.
                        var ownerStates = "";
                        if (target == "1p") ownerStates = CharacterUserStatus.Inst.GetCurrentStates();
                        if (target == "2p") ownerStates = CharacterEnemyStatus.Inst.GetCurrentStates();
                        var is_casting = ownerStates.Contains("施法");

                        if (is_casting) return;

                        HideSkill();
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, target: target);
                        HideCanvas();
                    }
                };
            }
            else
            {
                FailAnimation(animation);
            }
        }

        /// <summary>
        /// The start plays once, then the loop repeats until EndShield plays animation_end. With
        /// duration 0 no timer is set, and the loop runs until another call replaces it.
        /// </summary>
        private void ActionAtkLoop(string animation_start, string animation_loop, string animation_end, int duration)
        {
            if (HasSkillAnimation(animation_start))
            {
                closeAnimationName = animation_end;
                HideCasting();
                ShowSkill();
                ResetSkill();
                ShowCanvas();

                actionStarted = true;
                GetSpineSkill().AnimationState.SetAnimation(0, animation_start, false).Complete += delegate
                {
                    if (HasSkillAnimation(animation_loop))
                    {
                        GetSpineSkill().AnimationState.SetAnimation(0, animation_loop, true);
                    }
                    else
                    {
                        FailAnimation(animation_loop);
                    }
                };

                if (duration > 0)
                {
                    // Shield mode lets EndShield's completion return to idle after the finish
                    // animation.
                    isShieldCasting = true;
                    StartEndShieldTimer(duration);
                }
            }
            else
            {
                FailAnimation(animation_start);
            }
        }

        /// <summary>
        /// Same start-then-loop flow as ActionAtkLoop, but the end timer always starts, whatever
        /// the duration.
        /// </summary>
        private void ActionShield(string animation_start, string animation_loop, string animation_end, int duration)
        {
            if (HasSkillAnimation(animation_start))
            {
                closeAnimationName = animation_end;
                HideCasting();
                ShowSkill();
                ResetSkill();
                ShowCanvas();

                actionStarted = true;
                GetSpineSkill().AnimationState.SetAnimation(0, animation_start, false).Complete += delegate
                {
                    if (HasSkillAnimation(animation_loop))
                    {
                        GetSpineSkill().AnimationState.SetAnimation(0, animation_loop, true);
                    }
                    else
                    {
                        FailAnimation(animation_loop);
                    }
                };

                StartEndShieldTimer(duration);

            }
            else
            {
                FailAnimation(animation_start);
            }
        }

        /// <summary>
        /// Schedules EndShield after durationMs on the shared timer; it is cancelled if this
        /// GameObject is destroyed.
        /// </summary>
        private void StartEndShieldTimer(int durationMs)
        {
            endShieldTimer.Start(durationMs, EndShield, this.GetCancellationTokenOnDestroy());
        }
    }
}
