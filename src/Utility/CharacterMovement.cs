/*
 * Tweens the RectTransform's anchored position. DoMovement plays a DOTween sequence to the
 * inherited Target and, if configured, on to a second target; DoOutMovement tweens back to
 * OriginalPoint. Each DoMovement call starts a run with an incremented run id, and its sequence
 * callbacks check that id, so callbacks from replaced sequences are ignored. For DoMovement,
 * OnMovementComplete fires at most once per run, through whichever path reports first: natural
 * completion, the position reaching the final target at the sequence end, or a kill at the end. A
 * CancellationTokenSource, or the component's destroy token, bounds each movement.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using DG.Tweening;

namespace Utility
{
    public class CharacterMovement : CharacterTween
    {
        [Header("Second Target (optional)")]
        [SerializeField] private bool enableTarget2 = false;
        [SerializeField] private Vector2 target2 = Vector2.zero;
        [SerializeField] private float duration2 = 0f;
        [SerializeField] private float delay2 = 0f;
        [SerializeField] private Ease ease2 = Ease.Linear;

        private bool _completeFired;
        private Tween _tween;
        private int _runId;          // 代數：保證只收最新 run 的事件
        private bool _finished;      // 是否已經收束本代
        /// <summary>
        /// Where the run ends: the second target when that leg is active, otherwise Target. The
        /// OnUpdate check reads it.
        /// </summary>
        private Vector2 _finalTarget;
        private const float EPS = 0.5f;

        public enum MovementFinishReason
        {
            Completed,        // 正常播滿（OnComplete）
            KilledNearEnd,    // 被截尾（Update 或 Kill 時判定為接近 end）
            Canceled,         // 顯式取消（cts 取消）
            Replaced          // 被下一個 run 取代（Kill 舊的）
        }

        /// <summary>
        /// Leaves delay2 and ease2 unchanged; ConfigureSecondTarget sets all five fields.
        /// </summary>
        public void SetEnableTarget2(bool active, Vector2 target2Pos, float duration)
        {
            enableTarget2 = active;
            target2 = target2Pos;
            duration2 = duration;
        }

        protected override void InitializeData()
        {
            // A zero vector counts as unset: the first call records the current position, and
            // later calls snap the RectTransform back to the recorded origin. An origin really at
            // zero is re-read from the current position each time.
            if (OriginalPoint == default(Vector3))
                OriginalPoint = RectTransform.anchoredPosition3D;
            else if (OriginalPoint != default(Vector3))
                RectTransform.anchoredPosition3D = OriginalPoint;

            base.InitializeData();
        }

        public void DoMovement(CancellationTokenSource cts = null) => Movement(cts);
        public void DoOutMovement(CancellationTokenSource cts = null) => OutMovement(cts);

        public override void ResetModule()
        {
            // Kills the sequence without completing it, runs the base reset, then returns the
            // position to the origin.
            KillActiveTween(MovementFinishReason.Replaced);
            base.ResetModule();
            RectTransform.anchoredPosition3D = OriginalPoint;
        }

        // Module 內安全事件 即使你外部 Controller 忘記轉發，事件一定發
        private void SafeOnComplete()
        {
            if (_completeFired) return;
            _completeFired = true;
            try { OnMovementComplete(); } catch (Exception e) { Debug.LogException(e); }
        }

        private void FinishOnce(int myRunId, MovementFinishReason why)
        {
            // Version gate：只收最新 run
            if (myRunId != _runId) return;
            // Movement clears this flag at the start of each run, so completion is accepted once
            // per run however many paths report it.
            if (_finished) return;
            _finished = true;

            try { OnMovementComplete(); } catch (Exception e) { Debug.LogException(e); }
        }
        
        private void KillActiveTween(MovementFinishReason why)
        {
            if (_tween != null && _tween.IsActive())
            {
                // Kill(false) stops the sequence without jumping to its end or running its
                // OnComplete.
                _tween.Kill(false);
                _tween = null;
            }
        }

        private void Movement(CancellationTokenSource cts = null)
        {
            // A playing movement is not interrupted; the call only logs a warning.
            if (CharacterAnimationState.CurrentState == CharacterTween.AnimationStatus.Play) { Debug.LogWarning("The character animation is playing!"); return; }
            if (!Authorized) { Debug.LogWarning($"{this} Module is not authorized"); return; }

            KillActiveTween(MovementFinishReason.Replaced);

            // Incremented before the new sequence is built, so callbacks captured with an older id
            // fail the gate from now on.
            _runId++;
            int myRunId = _runId;
            _finished = false;
            // The second leg counts only with a positive duration2, the same condition that
            // appends it below.
            _finalTarget = (enableTarget2 && duration2 > 0f) ? target2 : (Vector2)Target;

            // Runs on normal update but independent of Time.timeScale, is killed after completing,
            // and is linked to the GameObject: killed on destroy, paused on disable, played again
            // on enable.
            var seq = DOTween.Sequence()
                .SetAutoKill(true)
                .SetUpdate(UpdateType.Normal, true)
                .SetLink(gameObject, LinkBehaviour.PlayOnEnable);

            // Target 1
            var tween1 = RectTransform.DOAnchorPos((Vector2)Target, Mathf.Max(Duration, 0.01f))
                .SetDelay(Mathf.Max(DelayTime, 0f))
                .SetEase(Ease);
            // The first leg's duration is clamped to at least 0.01 s and its delay to zero or
            // more, so zero or negative inspector values still give a playable tween.
            seq.Append(tween1);

            if (enableTarget2 && duration2 > 0f)
            {
                // Waits delay2 between the legs; an ease2 of Unset falls back to the first leg's
                // Ease.
                if (delay2 > 0f) seq.AppendInterval(delay2);
                var tween2 = RectTransform.DOAnchorPos(target2, Mathf.Max(duration2, 0.01f))
                    .SetEase(ease2 != Ease.Unset ? ease2 : Ease);
                seq.Append(tween2);
            }

            // Update 監看器：一旦元件被推到「非常接近終點」且 Sequence 已到末端，說明此時 Kill 會造成 OnComplete 被略過
            // 我們在這裡自行觸發一次成功完成（以免外部忘記）
            seq.OnUpdate(() =>
            {
                if (_finished || myRunId != _runId) return;

                // 目前位置與最終位置（逐幀讀到也無妨）
                var curPos = RectTransform.anchoredPosition;
                // 0.25 is the squared tolerance. Example: an offset of (0.3, 0.4) gives 0.09 +
                // 0.16 = 0.25, which counts as arrived.
                if ((curPos - _finalTarget).sqrMagnitude <= 0.25f) // 0.5px 誤差內視為到最終位
                {
                    // 若 Sequence 已經到末端（或即將結束），視為成功完成並自發觸發
                    double dur = seq.Duration();
                    // The 0.001 s slack absorbs floating-point error in the sequence position.
                    if (seq.position >= dur - 0.001) // 用 seq.position 判斷
                    {
                        FinishOnce(myRunId, MovementFinishReason.KilledNearEnd);
                        // 不主動結束 seq；讓外部真正 Kill 走既有路
                        // 外部即使 Kill，Version gate 會防止重複 OnComplete
                    }
                }
            });

            // 若 Sequence 自然播完 → 視為成功
            seq.OnComplete(() =>
            {
                FinishOnce(myRunId, MovementFinishReason.Completed);
            });

            // 如果遇到「外部直接 Kill」而來不及觸發 OnComplete，補一個 Kill 攔截：
            // 只要接近終點，就判為成功完成
            seq.OnKill(() =>
            {
                if (_finished || myRunId != _runId) return;
                double dur = seq.Duration();
                // A kill before the end reports nothing, so an interrupted movement does not count
                // as finished.
                if (seq.position >= dur - 0.001)
                {
                    FinishOnce(myRunId, MovementFinishReason.KilledNearEnd);
                }
            });

            // 生命週期轉發
            seq.OnStart(() => { try { OnMovementStart(); } catch (Exception e) { Debug.LogException(e); } });
            seq.OnPlay(() => { try { OnMovementPlay(); } catch (Exception e) { Debug.LogException(e); } });
            seq.OnPause(() => { try { OnMovementPause(); } catch (Exception e) { Debug.LogException(e); } });

            _tween = seq.Play();
            // Also stored in the inherited Tween field, so base-class code sees the active
            // sequence.
            Tween = _tween;

            var token = cts?.Token ?? SafeGetDestroyToken();
            // With KillWithCompleteCallback, cancelling the token kills the sequence and runs its
            // OnComplete, which goes through FinishOnce and so is accepted only once.
            _tween.ToUniTask(TweenCancelBehaviour.KillWithCompleteCallback, token).Forget();
        }

        public void ConfigureSecondTarget(Vector2 pos, float time, float waitBefore = 0f, Ease ease = Ease.Linear, bool enable = true)
        {
            target2 = pos;
            duration2 = time;
            delay2 = waitBefore;
            ease2 = ease;
            enableTarget2 = enable;
        }

        private void OutMovement(CancellationTokenSource cts = null)
        {
            if (CharacterAnimationState.CurrentState == CharacterTween.AnimationStatus.Play) { Debug.LogWarning("The character animation is playing!"); return; }
            if (!Authorized) { Debug.LogWarning($"{this} Module is not authorized"); return; }
            // Unlike DoMovement, this tween uses Duration and DelayTime without clamping, has no
            // run gate, and can loop when IsLoop is set.
            Tween = RectTransform.DOAnchorPos(OriginalPoint, Duration).SetDelay(DelayTime).SetEase(Ease);
            Tween.OnStart(OnMovementStart);
            Tween.OnPlay(OnMovementPlay);
            Tween.OnPause(OnMovementPause);
            Tween.OnComplete(OnMovementComplete);
            
            if (IsLoop) Tween.SetLoops(LoopTimes, LoopType);

            if (cts == null) { Tween.ToUniTask(TweenCancelBehaviour.Kill, SafeGetDestroyToken()); }
            else
            {
                Tween.ToUniTask(TweenCancelBehaviour.KillWithCompleteCallback, cts.Token).ContinueWith(() =>
                {
                    // On cancellation the module is reset, which snaps the RectTransform back to
                    // OriginalPoint.
                    if (cts.IsCancellationRequested) { ResetModule(); }
                });
            }
        }
    }
}
