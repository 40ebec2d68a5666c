/*
 * Plays an unlock animation for one of four lobby features. The object appears at a start point,
 * plays a feature-specific Spine start animation, tweens to the feature's button, then hides and
 * returns to the start point. Requests that arrive during a run wait in a FIFO queue and start one
 * by one as each run finishes. A version counter, bumped on every start and abort, lets stale
 * Spine and tween callbacks from an earlier run see that they no longer apply. A request's
 * onComplete runs when its animation ends, when it is skipped, or when the component is disabled
 * while the scene is still loaded; on disable during scene unload the callbacks are dropped.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Utility
{
    /// <summary>
    /// 各功能按鈕解鎖演出；Show/Hide 控制演出顯示，Play 播放移動演出。
    /// 播放中再呼叫 Play 會自動排隊，一個播完才播下一個。
    /// </summary>
    public class EventEnableActor : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private SkeletonGraphic _spine;
        [SerializeField] private Vector3 _startPoint;

        // 順序：account / tiro / battlePass / firstReserve
        [SerializeField] private Vector3[] _targetPoints = new Vector3[4];
        [SerializeField] private GameObject _blackFrame;

        /// <summary>
        /// Kept so AbortAll can kill a move that is still running.
        /// </summary>
        private Tween _moveTween;

        private readonly Queue<PendingPlay> _pending = new Queue<PendingPlay>();

        private const float MoveDuration = 0.5f;

        private const string AccountViewName = "AccountView";
        private const string TiroViewName = "TiroView";
        private const string BattlePassViewName = "BattlePassView";
        private const string FirstReserveViewName = "FirstReserveView";

        /// <summary>
        /// Callback of the run in progress; it is moved to a local and cleared before being
        /// invoked, so a re-entrant Play sees no leftover.
        /// </summary>
        private System.Action _onComplete;
        /// <summary>
        /// Closures capture this value when a run starts and do nothing if it has changed since
        /// then.
        /// </summary>
        private int _playVersion;

        /// <summary>目前是否正在播放移動演出。</summary>
        public bool IsPlaying { get; private set; }

        /// <summary>
        /// 初始化時隱藏演出元件（起始狀態透明、spine freeze）。
        /// </summary>
        public void Initialize()
        {
            Hide();
        }

        /// <summary>
        /// Callbacks are invoked only if the owning scene is still loaded, so unloading the scene
        /// drops them.
        /// </summary>
        private void OnDisable()
        {
            AbortAll(gameObject.scene.isLoaded);
        }
        
        /// <summary>顯示演出（透明度 1、spine 解除 freeze）。</summary>
        public void Show()
        {
            if (_blackFrame != null) _blackFrame.SetActive(true);
            if (_canvasGroup != null) _canvasGroup.alpha = 1f;
            if (_spine != null) _spine.freeze = false;
        }

        /// <summary>隱藏演出（透明度 0、spine freeze）。</summary>
        public void Hide()
        {
            if (_blackFrame != null) _blackFrame.SetActive(false);
            if (_canvasGroup != null) _canvasGroup.alpha = 0f;
            if (_spine != null) _spine.freeze = true;
        }

        /// <summary>
        /// 播放起始動畫後滑動到目標按鈕；
        /// onComplete 會在滑動完成、完成隱藏且回到起點後觸發。
        /// 若目前已在播放，會先排隊等上一段播完再播（不會打斷）。
        /// </summary>
        public void Play(string systemName, RectTransform targetView, System.Action onComplete)
        {
            if (IsPlaying)
            {
                _pending.Enqueue(new PendingPlay(systemName, targetView, onComplete));
                return;
            }
            StartPlay(systemName, targetView, onComplete);
        }

        private void StartPlay(string systemName, RectTransform targetView, System.Action onComplete)
        {
            // Unknown names, and names whose index lies outside _targetPoints, complete at once
            // and hand over to the next queued request.
            if (!TryGetPlayData(systemName, out string animationNameStart, out string animationNameLoop, out int targetIndex))
            {
                onComplete?.Invoke();
                PlayNextPending();
                return;
            }

            int version = ++_playVersion;
            _onComplete = onComplete;
            IsPlaying = true;
            Show();
            transform.localPosition = _startPoint;

            Vector3 fallbackTarget = _targetPoints[targetIndex];
            // The start animation is optional; without it, or without a Spine component, the move
            // begins immediately.
            TrackEntry start = HasAnimation(animationNameStart)
                ? _spine.AnimationState.SetAnimation(0, animationNameStart, false)
                : null;

            if (start == null)
            {
                MoveToTarget(version, targetView, fallbackTarget, animationNameLoop);
                return;
            }

            // Complete fires when the non-looping start animation ends; MoveToTarget's version
            // check ignores it if a newer run or an abort came in between.
            start.Complete += (TrackEntry _) =>
            {
                MoveToTarget(version, targetView, fallbackTarget, animationNameLoop);
            };
        }

        private void MoveToTarget(int version, RectTransform targetView, Vector3 fallbackTarget, string animationNameLoop)
        {
            if (version != _playVersion) return;

            // 滑動那一刻才量測目標節點位置，並在開始滑動時才把 spine 動畫換成 loop 動畫。
            Vector3 localTarget = MeasureLocalTarget(targetView, fallbackTarget);
            if (HasAnimation(animationNameLoop))
            {
                _spine.AnimationState.SetAnimation(0, animationNameLoop, false);
            }

            // The tween is linked to this GameObject, so destroying the object kills it; its
            // completion also checks the version.
            _moveTween = transform.DOLocalMove(localTarget, MoveDuration)
                .SetLink(gameObject)
                .OnComplete(() =>
                {
                    if (version != _playVersion) return;
                    FinishPlay();
                });
        }

        /// <summary>
        /// State is cleared before the callback, so the callback may call Play and start a new run
        /// directly. The final IsPlaying check then keeps the queue from starting a second run on
        /// top of that one.
        /// </summary>
        private void FinishPlay()
        {
            _moveTween = null;
            IsPlaying = false;
            // Hide() + 回到起點，確保下一段 Play() 能從正確位置開始播。
            Hide();
            transform.localPosition = _startPoint;
            var callback = _onComplete;
            _onComplete = null;
            callback?.Invoke();

            if (!IsPlaying) PlayNextPending();
        }

        /// <summary>下一段自動接手（上一段播完才呼叫）。</summary>
        private void PlayNextPending()
        {
            // Loops because a dequeued request with an unknown name completes without setting
            // IsPlaying; the loop stops at the first request that actually starts.
            while (_pending.Count > 0 && !IsPlaying)
            {
                PendingPlay next = _pending.Dequeue();
                StartPlay(next.SystemName, next.TargetView, next.OnComplete);
            }
        }

        /// <summary>
        /// Returns the object to hidden at the start point and invalidates pending closures. With
        /// invokeCallbacks, the current callback runs first and then the queued ones in order;
        /// otherwise all of them are discarded.
        /// </summary>
        private void AbortAll(bool invokeCallbacks)
        {
            _playVersion++;
            KillTween();
            IsPlaying = false;
            Hide();
            transform.localPosition = _startPoint;

            var active = _onComplete;
            _onComplete = null;
            if (!invokeCallbacks)
            {
                _pending.Clear();
                return;
            }
            active?.Invoke();
            while (_pending.Count > 0)
            {
                _pending.Dequeue().OnComplete?.Invoke();
            }
        }

        private readonly struct PendingPlay
        {
            public readonly string SystemName;
            public readonly RectTransform TargetView;
            public readonly System.Action OnComplete;

            public PendingPlay(string systemName, RectTransform targetView, System.Action onComplete)
            {
                SystemName = systemName;
                TargetView = targetView;
                OnComplete = onComplete;
            }
        }

        /// <summary>
        /// Maps each of the four view names to its start and loop animation names and to target
        /// index 0 to 3. Any other name returns false before _targetPoints is read.
        /// </summary>
        private bool TryGetPlayData(string systemName, out string animationNameStart, out string animationNameLoop, out int targetIndex)
        {
            switch (systemName)
            {
                case AccountViewName:
                    animationNameStart = "school_start";
                    animationNameLoop = "school_loop";
                    targetIndex = 0;
                    break;
                case TiroViewName:
                    animationNameStart = "7day_new_player_quest_start";
                    animationNameLoop = "7day_new_player_quest_loop";
                    targetIndex = 1;
                    break;
                case BattlePassViewName:
                    animationNameStart = "battle_pass_start";
                    animationNameLoop = "battle_pass_loop";
                    targetIndex = 2;
                    break;
                case FirstReserveViewName:
                    animationNameStart = "first_buy_start";
                    animationNameLoop = "first_buy_loop";
                    targetIndex = 3;
                    break;
                default:
                    animationNameStart = null;
                    animationNameLoop = null;
                    targetIndex = -1;
                    return false;
            }
            // A missing or too short array is logged and handled like an unknown name.
            if (_targetPoints == null || targetIndex >= _targetPoints.Length)
            {
                Debug.LogError($"[EventEnableActor] _targetPoints 未設定到 index {targetIndex}（systemName={systemName}）");
                return false;
            }
            return true;
        }

        private Vector3 MeasureLocalTarget(RectTransform targetView, Vector3 fallback)
        {
            // Uses the fallback when the target, its RectTransform parent or this object's parent
            // is missing, or when the layout parent is inactive.
            if (targetView == null || transform.parent == null) return fallback;   
            // 先強制父層重新計算 layout，再量測目標位置。
            RectTransform layoutParent = targetView.parent as RectTransform;
            if (layoutParent == null || !layoutParent.gameObject.activeInHierarchy) return fallback;

            // targetView 本身若是 inactive 也要先 active，否則它不會參與 layout
            GameObject go = targetView.gameObject;
            bool wasActive = go.activeSelf;
            if (!wasActive)
            {
                go.SetActive(true);
            }

            // Rebuilding lets layout groups place the target among its current siblings before it
            // is measured.
            LayoutRebuilder.ForceRebuildLayoutImmediate(layoutParent);

            // The rect centre in world space is converted into this object's parent space, keeping
            // the fallback z so the stored depth is preserved.
            Vector3 worldTarget = targetView.TransformPoint(targetView.rect.center);
            // 量完立刻把 active 還原，並重新計算 layout
            if (!wasActive)
            {
                // Restoring the inactive state changes the layout again, so the layout is rebuilt
                // a second time.
                go.SetActive(false);
                LayoutRebuilder.ForceRebuildLayoutImmediate(layoutParent);
            }

            Vector3 local = transform.parent.InverseTransformPoint(worldTarget);
            local.z = fallback.z;
            return local;
        }

        private bool HasAnimation(string animationName)
        {
            // True only when the name is non-empty and the Spine component's skeleton data
            // contains that animation.
            if (string.IsNullOrEmpty(animationName)) return false;

            if (_spine == null || _spine.AnimationState == null) return false;

            SkeletonData data = _spine.SkeletonData;
            return data != null && data.FindAnimation(animationName) != null;
        }

        private void KillTween()
        {
            if (_moveTween == null) return;
            _moveTween.Kill();
            _moveTween = null;
        }
    }
}
