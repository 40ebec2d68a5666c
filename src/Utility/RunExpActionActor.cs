/*
 * Drives the post-game character experience panel. It turns level-and-exp pairs into cumulative
 * totals from the level table and shows the starting state. It then fills the bar segment by
 * segment, playing a level-up Spine effect between levels, and ends on the final values before
 * raising ExpFinishCallback. A second bar shows where today's daily exp cap would fall within the
 * current level. SetData starts a run and Reset cancels one, and both bump a shared version
 * counter that each awaited step rechecks, so a superseded run stops touching the UI and never
 * raises the callback.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class RunExpActionActor : MonoBehaviour
    {
        private const string LevelPrefix = "Lv.";
        private const string NextPrefix = "NEXT ";
        private const string ExpSuffix = "EXP";
        private const string MaxLevelText = "MAX";

        /// <summary>
        /// Seconds before the daily-limit notice appears once the limit is reached with no gain;
        /// Reset cancels it while it is still pending.
        /// </summary>
        private const float LimitExpDelaySeconds = 1.0f;
        /// <summary>
        /// Exp shown per second of bar animation; with the two bounds below, each segment lasts
        /// between 0.25 and 1.5 seconds whatever its size.
        /// </summary>
        private const float ExpPerSecond = 100.0f;
        private const float SegmentDurationMin = 0.25f;
        private const float SegmentDurationMax = 1.5f;

        private const float ExpBonusDouble = 2f;
        private const float ExpBonusTriple = 3f;

        [SerializeField] private GameObject _objDailyLimitCharacterExp;
        [SerializeField] private Text _txtPointA;
        [SerializeField] private Text _txtPointB;
        [SerializeField] private Text _txtNext;
        [SerializeField] private Text _txtLevel;
        [SerializeField] private Image _imgLimit;
        [SerializeField] private Image _imgValue;
        [SerializeField] private SkeletonGraphic _spineLevel;
        [SerializeField] private SkeletonGraphic _spineExp;
        [SerializeField] private GameObject _imgDialog2;
        [SerializeField] private GameObject _imgDialog3;
        [SerializeField] private CanvasGroup _canvasGroupLevel;
        [SerializeField] private CanvasGroup _canvasGroupExp;

        /// <summary>
        /// The segment tween currently running. Each segment replaces it, and killing it ends the
        /// awaiting segment through its OnKill hook.
        /// </summary>
        private Tween _fillTween;
        /// <summary>
        /// Character whose level table rows are used, set by SetData and read by the steps of the
        /// run.
        /// </summary>
        private int _characterId;
        /// <summary>
        /// Generation counter for runs. Async steps capture it and compare it after each await, and
        /// any mismatch means Reset or a newer SetData happened, so the step must stop.
        /// </summary>
        private int _playVersion;

        /// <summary>
        /// Raised when a run finishes: at once for a character already at max level, otherwise
        /// after the final display. A superseded run never raises it.
        /// </summary>
        public Action ExpFinishCallback;

        /// <summary>
        /// Returns the panel to a hidden idle state and cancels any run in progress. The version is
        /// bumped before the tween is killed, so the run resumed by that kill sees the mismatch and
        /// exits.
        /// </summary>
        public void Reset()
        {
            _playVersion++;

            _objDailyLimitCharacterExp.SetActive(false);
            _imgDialog2.SetActive(false);
            _imgDialog3.SetActive(false);

            _fillTween?.Kill();
            _fillTween = null;

            // Snaps both effects to their last frame and clears them, which also releases a
            // level-up wait in progress.
            StopSpineAtEnd(_spineLevel);
            StopSpineAtEnd(_spineExp);

            _canvasGroupLevel.alpha = 0f;
            _canvasGroupExp.alpha = 0f;

            // Cancels the delayed LimitExp scheduled by HandleDailyLimitDisplay.
            if (IsInvoking(nameof(LimitExp)))
            {
                CancelInvoke(nameof(LimitExp));
            }
        }

        /// <summary>
        /// Called by name through Invoke, one second after the limit case is detected.
        /// </summary>
        public void LimitExp()
        {
            _objDailyLimitCharacterExp.SetActive(true);
        }

        /// <summary>
        /// Stops a Spine graphic so it holds its final pose: track 0 is moved to its animation end
        /// and applied, then all tracks are cleared. A null graphic or missing state is ignored.
        /// RunPointActionActor also uses it.
        /// </summary>
        internal static void StopSpineAtEnd(SkeletonGraphic spine)
        {
            if (spine == null)
            {
                return;
            }

            var state = spine.AnimationState;
            if (state == null)
            {
                return;
            }

            var current = state.GetCurrent(0);
            if (current != null && spine.Skeleton != null)
            {
                current.TrackTime = current.AnimationEnd;
                state.Apply(spine.Skeleton);
            }

            // Clearing the tracks ends their entries, so the End handlers registered in
            // PlayLevelUpSpineAsync run here.
            state.ClearTracks();
        }

        /// <summary>
        /// Starts a new run. Levels are 1-based, exp values are exp within that level, and a
        /// characterID of 0 means the player's current character. After the version bump and tween
        /// kill, the steps run in this order: animation start (which may finish synchronously),
        /// bonus dialogs, daily-limit handling.
        /// </summary>
        public void SetData(int beforeExp, int afterExp, int beforeLevel, int afterLevel, int dayCurrentExp, int dayLimitExp, float expState, float expBonus, int characterID = 0)
        {
            _playVersion++;
            _fillTween?.Kill();
            _fillTween = null;
            _characterId = characterID != 0 ? characterID : GameData.Inst.UserPlayerData.CharacterID;

            int maxLevel = CharacterLevelTable.Inst.FindMaxLevel(_characterId);
            // Computed here because HandleDailyLimitDisplay needs it after the animation has
            // started.
            bool hasExpGain = HasExpGain(beforeExp, afterExp, beforeLevel, afterLevel, maxLevel);

            // Both ends at max level means no animation, only the full bar, and the callback fires
            // before the dialogs and limit display are updated.
            if (beforeLevel == maxLevel && afterLevel == maxLevel)
            {
                SetMaxLevelDisplay(afterLevel);
                ExpFinishCallback?.Invoke();
            }
            else
            {
                // The animation runs fire-and-forget and executes synchronously up to its first
                // await, so the initial display (or, with no gain, the final one) is already
                // written when the lines below run.
                PlayExpAnimationAsync(beforeExp, afterExp, beforeLevel, afterLevel, dayCurrentExp, dayLimitExp, () =>
                {
                    ExpFinishCallback?.Invoke();
                }).Forget();
            }

            UpdateExpBonusDialogs(expBonus);
            // Runs after the animation's synchronous part, so in the limit case its blank texts
            // overwrite the texts that part wrote.
            HandleDailyLimitDisplay(dayCurrentExp, dayLimitExp, hasExpGain);
        }

        private void SetMaxLevelDisplay(int level)
        {
            _imgLimit.fillAmount = 0f;
            _imgValue.fillAmount = 1f;
            _txtPointA.text = "";
            _txtPointB.text = "";
            _txtNext.text = "";
            _txtLevel.text = $"{LevelPrefix}{level}";
        }

        private void UpdateExpBonusDialogs(float expBonus)
        {
            _imgDialog2.SetActive(false);
            _imgDialog3.SetActive(false);
        }

        /// <summary>
        /// The limit case is today's exp at or above the limit (a limit of zero or less always
        /// counts) together with no gain in this run; it clears the exp texts and shows the notice
        /// after a delay. Otherwise the notice is hidden at once.
        /// </summary>
        private void HandleDailyLimitDisplay(int dayCurrentExp, int dayLimitExp, bool hasExpGain)
        {
            if (dayCurrentExp >= dayLimitExp && !hasExpGain)
            {
                _txtPointA.text = "";
                _txtPointB.text = "";
                _txtNext.text = "";
                Invoke(nameof(LimitExp), LimitExpDelaySeconds);
            }
            else
            {
                _objDailyLimitCharacterExp.SetActive(false);
            }
        }

        /// <summary>
        /// True only when the cumulative total rises. Example: with rows of 100 and 200 exp, level
        /// 2 with 50 exp totals 150 and level 3 with 10 exp totals 310, a gain of 160. Levels are
        /// first clamped to 1..maxLevel, as the animation does.
        /// </summary>
        private bool HasExpGain(int beforeExp, int afterExp, int beforeLevel, int afterLevel, int maxLevel)
        {
            int characterId = _characterId;
            int safeBefore = Mathf.Clamp(beforeLevel, 1, maxLevel);
            int safeAfter = Mathf.Clamp(afterLevel, 1, maxLevel);

            int totalBefore = GetTotalExp(characterId, safeBefore, beforeExp);
            int totalAfter = GetTotalExp(characterId, safeAfter, afterExp);

            return totalAfter - totalBefore > 0;
        }

        /// <summary>
        /// Computes the gain from cumulative totals, draws the starting state, then animates within
        /// one level or across levels. Version and character are captured up front, and after
        /// awaits the method only goes on while the version is unchanged, so a cancelled run skips
        /// both the final display and the callback.
        /// </summary>
        private async UniTaskVoid PlayExpAnimationAsync(
            int beforeExp,
            int afterExp,
            int beforeLevel,
            int afterLevel,
            int dayCurrentExp,
            int dayLimitExp,
            Action onComplete = null)
        {
            int version = _playVersion;
            int characterId = _characterId;
            int maxLevel = CharacterLevelTable.Inst.FindMaxLevel(characterId);

            beforeLevel = Mathf.Clamp(beforeLevel, 1, maxLevel);
            afterLevel = Mathf.Clamp(afterLevel, 1, maxLevel);

            int totalBefore = GetTotalExp(characterId, beforeLevel, beforeExp);
            int totalAfter = GetTotalExp(characterId, afterLevel, afterExp);
            // Floored at zero so a loss never animates backwards.
            int totalGain = Mathf.Max(0, totalAfter - totalBefore);

            int capTotalExp = CalculateCapTotalExp(totalAfter, dayCurrentExp, dayLimitExp);

            SetInitialExpDisplay(characterId, maxLevel, beforeLevel, beforeExp, totalGain, capTotalExp);

            // With nothing to animate, it jumps to the final state and completes synchronously,
            // still inside SetData.
            if (totalGain <= 0 || (beforeLevel == afterLevel && beforeExp == afterExp))
            {
                SetFinalExpDisplay(characterId, maxLevel, afterLevel, afterExp, capTotalExp);
                onComplete?.Invoke();
                return;
            }

            if (beforeLevel == afterLevel)
            {
                // The same-level path starts its countdown at zero gained, so the "+n" text drops
                // from totalGain to nothing.
                await AnimateSameLevelSegmentAsync(characterId, beforeLevel, beforeExp, afterExp, totalGain, 0);
            }
            else
            {
                await AnimateAcrossLevelsAsync(version, characterId, maxLevel, beforeLevel, afterLevel, beforeExp, afterExp, totalGain, capTotalExp);
            }

            // Also guards the same-level path, which has no check of its own after its await.
            if (version != _playVersion)
            {
                return;
            }

            SetFinalExpDisplay(characterId, maxLevel, afterLevel, afterExp, capTotalExp);
            onComplete?.Invoke();
        }

        /// <summary>
        /// Cumulative total at which today's limit is reached: the exp already earned today is
        /// taken off the new total and the full limit is added back. Example: totalAfter 350,
        /// dayCurrentExp 80 and dayLimitExp 200 give 350 - 80 + 200 = 470. Today's value is clamped
        /// to 0..limit, and the result is never below zero.
        /// </summary>
        private int CalculateCapTotalExp(int totalAfter, int dayCurrentExp, int dayLimitExp)
        {
            int todayCurrent = Mathf.Clamp(dayCurrentExp, 0, dayLimitExp);
            return Mathf.Max(0, totalAfter - todayCurrent + dayLimitExp);
        }

        /// <summary>
        /// Starting state: level, current exp, the full pending gain as "+n", bar fill, next-level
        /// text and cap bar. A level with no table row gives an empty bar.
        /// </summary>
        private void SetInitialExpDisplay(int characterId, int maxLevel, int level, int exp, int totalGain, int capTotalExp)
        {
            int maxExp = GetLevelMaxExp(characterId, level);
            _txtLevel.text = LevelPrefix + level;
            _txtPointA.text = exp.ToString();
            _txtPointB.text = totalGain > 0 ? $"+{totalGain}" : string.Empty;
            _imgValue.fillAmount = maxExp > 0 ? (float)exp / maxExp : 0f;
            UpdateNextText(characterId, maxLevel, level, exp);
            UpdateLimitBar(characterId, level, capTotalExp);
        }

        private void SetFinalExpDisplay(int characterId, int maxLevel, int level, int exp, int capTotalExp)
        {
            int maxExp = GetLevelMaxExp(characterId, level);
            _txtLevel.text = LevelPrefix + level;
            _txtPointA.text = exp.ToString();
            _txtPointB.text = string.Empty;
            _imgValue.fillAmount = maxExp > 0 ? (float)exp / maxExp : 0f;
            UpdateNextText(characterId, maxLevel, level, exp);
            UpdateLimitBar(characterId, level, capTotalExp);
        }

        private async UniTask AnimateSameLevelSegmentAsync(int characterId, int level, int beforeExp, int afterExp, int totalGain, int gainedSoFar)
        {
            int delta = Mathf.Max(0, afterExp - beforeExp);
            if (delta <= 0)
            {
                return;
            }

            float duration = GetSegmentDuration(delta);
            await AnimateExpSegmentAsync(characterId, level, beforeExp, afterExp, totalGain, gainedSoFar, duration);
        }

        /// <summary>
        /// Fills the rest of the start level. Then, for each level-up, it plays the effect, resets
        /// the bar to zero at the new level and fills to that level's requirement, or to afterExp
        /// at the last level. gainedSoFar carries over so the "+n" countdown spans all segments.
        /// Example: level 2 at 150 of 200 rising to level 3 at 50 gives a 50-exp segment, the
        /// effect, then 0 to 50 at level 3, with totalGain 100.
        /// </summary>
        private async UniTask AnimateAcrossLevelsAsync(
            int version,
            int characterId,
            int maxLevel,
            int beforeLevel,
            int afterLevel,
            int beforeExp,
            int afterExp,
            int totalGain,
            int capTotalExp)
        {
            int gainedSoFar = 0;

            // 시작 레벨에서 잔여 경험치 연출
            int beginMax = GetLevelMaxExp(characterId, beforeLevel);
            // Skipped when the start level is already full, and then nothing is added to
            // gainedSoFar.
            if (beforeExp < beginMax)
            {
                int seg = beginMax - beforeExp;
                float duration = GetSegmentDuration(seg);
                await AnimateExpSegmentAsync(characterId, beforeLevel, beforeExp, beginMax, totalGain, gainedSoFar, duration);
                if (version != _playVersion)
                {
                    return;
                }
                gainedSoFar += seg;
            }

            for (int level = beforeLevel; level < afterLevel; level++)
            {
                // Returns at once if either Spine graphic or its state is missing, so the level
                // change then shows without the effect.
                await PlayLevelUpSpineAsync();
                if (version != _playVersion)
                {
                    return;
                }

                int nextLevel = level + 1;
                _txtLevel.text = LevelPrefix + nextLevel;
                UpdateLimitBar(characterId, nextLevel, capTotalExp);

                int targetMaxExp = GetLevelMaxExp(characterId, nextLevel);
                int target = nextLevel == afterLevel ? afterExp : targetMaxExp;

                _txtPointA.text = "0";
                _imgValue.fillAmount = 0f;
                UpdateNextText(characterId, maxLevel, nextLevel, 0);

                // A final target of zero (arriving at exactly 0 exp) skips the fill for that
                // level.
                int delta = Mathf.Max(0, target);
                if (delta <= 0)
                {
                    continue;
                }

                float duration = GetSegmentDuration(delta);
                await AnimateExpSegmentAsync(characterId, nextLevel, 0, target, totalGain, gainedSoFar, duration);
                if (version != _playVersion)
                {
                    return;
                }
                gainedSoFar += delta;
            }
        }

        /// <summary>
        /// Places the cap total inside the current level's cumulative range. Example: level 3
        /// starts at 300 and needs 400, so it spans 300 to 700, and a cap of 470 fills (470 - 300)
        /// / 400 = 0.425. A cap at or below the start gives 0, one at or above the end gives 1, and
        /// a level with no row gives 0.
        /// </summary>
        private void UpdateLimitBar(int characterId, int level, int capTotalExp)
        {
            int maxExp = GetLevelMaxExp(characterId, level);
            if (maxExp <= 0)
            {
                _imgLimit.fillAmount = 0f;
                return;
            }

            int totalStart = 0;
            for (int i = 1; i < level; i++)
            {
                var data = CharacterLevelTable.Inst.FindDataByID(characterId, i);
                if (data != null)
                {
                    totalStart += data.EXP;
                }
            }

            int totalStartLevel = totalStart;
            int totalEndLevel = totalStart + maxExp;

            float amount;
            if (capTotalExp <= totalStartLevel)
            {
                amount = 0f;
            }
            else if (capTotalExp >= totalEndLevel)
            {
                amount = 1f;
            }
            else
            {
                amount = (float)(capTotalExp - totalStartLevel) / maxExp;
            }

            _imgLimit.fillAmount = amount;
        }

        /// <summary>
        /// Shows MAX only at the last level once its requirement is met. Otherwise it shows the exp
        /// still needed, as "NEXT " + number + "EXP" with no space before the suffix, so 400 needed
        /// with 170 current gives "NEXT 230EXP". A level with no table row shows nothing.
        /// </summary>
        private void UpdateNextText(int characterId, int maxLevel, int level, int currentExp)
        {
            int maxExp = GetLevelMaxExp(characterId, level);

            if (level >= maxLevel && maxExp > 0 && currentExp >= maxExp)
            {
                _txtNext.text = MaxLevelText;
                return;
            }

            if (maxExp <= 0)
            {
                _txtNext.text = string.Empty;
                return;
            }

            int remain = Mathf.Max(0, maxExp - currentExp);
            _txtNext.text = $"{NextPrefix}{remain}{ExpSuffix}";
        }

        /// <summary>
        /// Exp needed to finish the given level, or 0 when the table has no row for it; callers
        /// treat 0 as no bar.
        /// </summary>
        private int GetLevelMaxExp(int characterId, int level)
        {
            var data = CharacterLevelTable.Inst.FindDataByID(characterId, level);
            return data != null ? data.EXP : 0;
        }

        /// <summary>
        /// Cumulative exp: the requirements of levels 1 to level-1 plus the exp within the current
        /// level, with negatives counted as 0 and missing rows adding nothing. Example: rows of 100
        /// and 200, level 3 with 50 exp gives 350.
        /// </summary>
        private int GetTotalExp(int characterId, int level, int exp)
        {
            int total = 0;
            for (int i = 1; i < level; i++)
            {
                var data = CharacterLevelTable.Inst.FindDataByID(characterId, i);
                if (data != null)
                {
                    total += data.EXP;
                }
            }

            total += Mathf.Max(0, exp);
            return total;
        }

        /// <summary>
        /// Tweens a 0-to-1 progress linearly over duration. On each update it turns the progress
        /// into exp for this segment and updates the exp text, the shrinking "+n" remainder and the
        /// bar. The await ends when the tween is killed, which DOTween does by default on normal
        /// completion and which Reset or SetData do early.
        /// </summary>
        private async UniTask AnimateExpSegmentAsync(int characterId, int level, int startExp, int endExp, int totalGain, int gainedSoFarBeforeSegment, float duration)
        {
            int levelMaxExp = GetLevelMaxExp(characterId, level);
            int segmentDelta = endExp - startExp;

            if (segmentDelta <= 0 || duration <= 0f)
            {
                return;
            }
            
            var tcs = new UniTaskCompletionSource();
            float from = 0f;
            float to = 1f;

            _fillTween = DOTween.To(() => from, val => {
                float clampedVal = val;
                // Rounded on each update, so the value lands exactly on endExp at progress 1.
                // Example: a 50-exp segment at progress 0.5 shows startExp + 25.
                int gainedInSegment = Mathf.RoundToInt(segmentDelta * clampedVal);
                int exp = startExp + gainedInSegment;
                int totalGainDone = gainedSoFarBeforeSegment + gainedInSegment;
                int remainTotalGain = Mathf.Max(0, totalGain - totalGainDone);

                _txtPointA.text = exp.ToString();
                _txtPointB.text = remainTotalGain > 0 ? $"+{remainTotalGain}" : string.Empty;
                // Clamped so the bar never overfills.
                _imgValue.fillAmount = levelMaxExp > 0 ? Mathf.Clamp01((float)exp / levelMaxExp) : 0f;
                
                var ct = CharacterLevelTable.Inst;
                int maxLevel = ct.FindMaxLevel(characterId);
                UpdateNextText(characterId, maxLevel, level, exp);
            }, to, duration).SetEase(Ease.Linear).OnKill(() => tcs.TrySetResult());
            await tcs.Task;
        }

        /// <summary>
        /// Exp divided by 100 per second, clamped to 0.25..1.5 seconds: 10 exp gives 0.25 s, 50
        /// gives 0.5 s and 400 gives 1.5 s.
        /// </summary>
        private float GetSegmentDuration(int expDelta)
        {
            return Mathf.Clamp(expDelta / ExpPerSecond, SegmentDurationMin, SegmentDurationMax);
        }

        /// <summary>
        /// Shows both effect layers, plays the level-up sound and starts the two one-shot
        /// animations on track 0. The wait ends at the first Complete or End from either animation,
        /// and TrySetResult makes later signals harmless.
        /// </summary>
        private async UniTask PlayLevelUpSpineAsync()
        {
            if (_spineLevel == null || _spineExp == null)
            {
                return;
            }

            var levelState = _spineLevel.AnimationState;
            var expState = _spineExp.AnimationState;
            if (levelState == null || expState == null)
            {
                return;
            }

            _canvasGroupLevel.alpha = 1f;
            _canvasGroupExp.alpha = 1f;

            var tcs = new UniTaskCompletionSource();

            PlayLevelUpSound();

            // Captured so a completion that arrives after Reset or a new run leaves the layers as
            // that newer state set them.
            int version = _playVersion;

            var levelEntry = levelState.SetAnimation(0, "character_level_up_top", false);
            var expEntry = expState.SetAnimation(0, "character_exp_bar_top", false);

            levelEntry.Complete += pTrackEntry =>
            {
                if (version == _playVersion)
                {
                    _canvasGroupLevel.alpha = 0f;
                }
                tcs.TrySetResult();
            };

            expEntry.Complete += pTrackEntry =>
            {
                if (version == _playVersion)
                {
                    _canvasGroupExp.alpha = 0f;
                }
                tcs.TrySetResult();
            };

            // End also releases the wait when the tracks are cleared or replaced before
            // completing, as StopSpineAtEnd does.
            levelEntry.End += _ => tcs.TrySetResult();
            expEntry.End += _ => tcs.TrySetResult();

            await tcs.Task;
        }

        private void PlayLevelUpSound()
        {
            SoundEvent.Trigger(SoundEventType.SetVoicePlay, SceneType.Game, SoundStateType.Victory, 
                "victory_character_levelup", false, false);
        }
    }
}
