/*
 * Loops a swap animation between two gift panels. Every five seconds of scaled time, one panel
 * fades out while both trade places, then draw order and award display switch at the midpoint and
 * the faded panel fades back in. Initialize must run first, since InitializeUI records the
 * starting anchored positions as the two home slots used by Reset, StopLoopSwap and the tweens.
 * StartLoopSwap runs LoopAsync under a new CancellationTokenSource, and StopLoopSwap cancels it,
 * kills the running Sequence and restores the starting layout. SP1PassEvent messages act only
 * while IsRunning is true.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Utility.Event;
using Utility.Other;

namespace Utility
{
    public class SP1PassBuyDoTween : MonoBehaviour, IEventListener<SP1PassEvent>
    {
        private const float AnimationDuration = 0.3f;
        private const float LoopDelaySeconds = 5f;
        
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        public int SelfLevel;
        public bool IsRunning;

        private RectTransform _buyGiftLeftMove;
        private RectTransform _buyGiftRightMove;

        private CanvasGroup _buyGiftLeftGroup;
        private CanvasGroup _buyGiftRightGroup;

        private SP1PassBuyGitItem _buyGiftLeftItem;
        private SP1PassBuyGitItem _buyGiftRightItem;

        /// <summary>
        /// These home positions are captured in InitializeUI, and the panels are only ever placed
        /// or tweened between these two points.
        /// </summary>
        private Vector2 _vector2Left;
        private Vector2 _vector2Right;

        private bool _isForward = true; // true=A左B右, false=B左A右
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the sequence currently playing, or null. PlaySwapAnimationAsync compares against
        /// it to detect that its own sequence was killed or replaced.
        /// </summary>
        private Sequence _sequence;
        
        
        private const string NodeBuyGiftLeftMove = "BuyGiftLeftMove";
        private const string NodeBuyGiftRightMove = "BuyGiftRightMove";
        void OnDestroy()
        {
            UnregisterEvent();
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
        
        public void Initialize()
        {
            InitializeUI();
            RegisterEvent();
            // Reset needs the cached transforms and home positions, so it must follow
            // InitializeUI.
            Reset();
        }
        
        //重置
        public void Reset()
        {
            StopLoopSwap();
            _isForward = true;
            IsRunning = false;
            _buyGiftLeftMove.anchoredPosition = _vector2Left;
            _buyGiftRightMove.anchoredPosition = _vector2Right;
            // Later siblings draw on top in Unity UI, so the left panel's parent starts above the
            // right one.
            _buyGiftLeftMove.parent.SetSiblingIndex(1);
            _buyGiftRightMove.parent.SetSiblingIndex(0);
            SelfLevel = 0;
        }

        //開始
        public void StartLoopSwap()
        {
            StopLoopSwap();
            _isForward = true;
            
            _cts = new CancellationTokenSource();
            // Forget runs the loop without awaiting it, and the loop ends when this token is
            // cancelled.
            LoopAsync(_cts.Token).Forget();
        }

        public void StopLoopSwap()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            // Killing the sequence lets the awaited completion in PlaySwapAnimationAsync return
            // early, where the identity check stops it from flipping direction.
            _sequence?.Kill();
            _sequence = null;

            _buyGiftLeftMove.parent.SetSiblingIndex(1);
            _buyGiftRightMove.parent.SetSiblingIndex(0);
            _buyGiftLeftMove.anchoredPosition = _vector2Left;
            _buyGiftRightMove.anchoredPosition = _vector2Right;
            _buyGiftLeftGroup.alpha = 1f;
            _buyGiftRightGroup.alpha = 1f;
            _buyGiftLeftItem.ShowLevelAward(true);
            _buyGiftRightItem.ShowLevelAward(false);
            _isForward = true;
        }

        public void OnEventTrigger(SP1PassEvent events)
        {
            switch (events.Type)
            {
                case SP1PassType.OpenBuyDotween:
                    if(IsRunning)
                        StartLoopSwap();
                    break;
                case SP1PassType.ResetBuyDotween:
                    if(IsRunning)
                        StopLoopSwap();
                    break;
            }
        }
        
        
        //初始化UIObject
        private void InitializeUI()
        {
            _buyGiftLeftMove = Utilities.Select(RootTransformCache, transform, NodeBuyGiftLeftMove).GetComponent<RectTransform>();
            _buyGiftRightMove = Utilities.Select(RootTransformCache, transform, NodeBuyGiftRightMove).GetComponent<RectTransform>();
            
            _buyGiftLeftGroup = Utilities.Select(RootTransformCache, transform, NodeBuyGiftLeftMove).GetComponent<CanvasGroup>();
            _buyGiftRightGroup = Utilities.Select(RootTransformCache, transform, NodeBuyGiftRightMove).GetComponent<CanvasGroup>();

            _buyGiftLeftItem = _buyGiftLeftMove.parent.GetComponent<SP1PassBuyGitItem>();
            _buyGiftRightItem = _buyGiftRightMove.parent.GetComponent<SP1PassBuyGitItem>();
            
            _vector2Left = _buyGiftLeftMove.anchoredPosition;
            _vector2Right = _buyGiftRightMove.anchoredPosition;
        }
        
        //註冊事件
        private void RegisterEvent()
        {
            EventMGR.Subscribe<SP1PassEvent>(this);
        }
        
        //取消註冊事件
        private void UnregisterEvent()
        {
            EventMGR.UnSubscribe<SP1PassEvent>(this);
        }
        
        //DoTween
        //交換動畫
        private async UniTask PlaySwapAnimationAsync()
        {
            var easeFade = Ease.OutCubic;
            var easeMove = Ease.InSine;

            // SetLink ties the sequence to this GameObject, so DOTween kills it when the object is
            // destroyed.
            Sequence sequence = DOTween.Sequence()
                .SetLink(this.gameObject);
            _sequence = sequence;
            
            // Forward: the right panel fades out while the two panels trade home slots over 0.3
            // seconds. Backward sends each panel back to its own slot and fades the left panel
            // instead.
            if (_isForward)
            {
                sequence.Append(_buyGiftRightGroup.DOFade(0, AnimationDuration).SetEase(easeFade));
                sequence.Join(_buyGiftLeftMove.DOAnchorPos(_vector2Right, AnimationDuration).SetEase(easeMove));
                sequence.Join(_buyGiftRightMove.DOAnchorPos(_vector2Left, AnimationDuration).SetEase(easeMove));
            }
            else
            {
                sequence.Append(_buyGiftLeftGroup.DOFade(0, AnimationDuration).SetEase(easeFade));
                sequence.Join(_buyGiftLeftMove.DOAnchorPos(_vector2Left, AnimationDuration).SetEase(easeMove));
                sequence.Join(_buyGiftRightMove.DOAnchorPos(_vector2Right, AnimationDuration).SetEase(easeMove));
            }

            // Runs after the first 0.3-second step, when both panels sit at their targets, and
            // switches draw order and awards before the fade-in.
            sequence.AppendCallback(() =>
            {
                OnSwapCallback();
            });

            if (_isForward)
            {
                sequence.Append(_buyGiftRightGroup.DOFade(1, AnimationDuration).SetEase(easeFade));
            }
            else
            {
                sequence.Append(_buyGiftLeftGroup.DOFade(1, AnimationDuration).SetEase(easeFade));
            }

            await sequence.AsyncWaitForCompletion();
            // If StopLoopSwap or a newer swap replaced _sequence during the wait, the state is
            // left alone. Otherwise the reference is cleared and the direction reverses, so the
            // next swap undoes this one.
            if (_sequence != sequence)
                return;
            _sequence = null;
            _isForward = !_isForward;
        }

        //循環
        private async UniTaskVoid LoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Waits 5000 milliseconds of scaled time, so a time scale of 0 pauses the loop;
                // cancelling the token ends the wait.
                await UniTask.Delay(
                    millisecondsDelay: (int)(LoopDelaySeconds * 1000),
                    ignoreTimeScale: false,
                    cancellationToken: token
                );
                // The animation does not take the token. Stopping relies on StopLoopSwap killing
                // the sequence, after which the while condition ends the loop.
                await PlaySwapAnimationAsync();
            }
        }

        //呼叫/交換
        private void OnSwapCallback()
        {
            Vector2 leftPos = _isForward ? _vector2Right : _vector2Left;
            Vector2 rightPos = _isForward ? _vector2Left : _vector2Right;

            var leftParent = _buyGiftLeftMove.parent;
            var rightParent = _buyGiftRightMove.parent;
            
            if (_isForward)
            {
                // After a forward swap the right panel's parent is drawn on top, and a backward
                // swap puts the left one back on top.
                leftParent.SetSiblingIndex(0);
                rightParent.SetSiblingIndex(1);
                _buyGiftLeftMove.anchoredPosition = leftPos;
                _buyGiftRightMove.anchoredPosition = rightPos;
            }
            else
            {
                leftParent.SetSiblingIndex(1);
                rightParent.SetSiblingIndex(0);
                _buyGiftLeftMove.anchoredPosition = leftPos;
                _buyGiftRightMove.anchoredPosition = rightPos;
            }

            // The award shows on whichever item is now on top: the right one after a forward swap,
            // the left one after a backward swap.
            _buyGiftLeftItem.ShowLevelAward(!_isForward);
            _buyGiftRightItem.ShowLevelAward(_isForward);
        }
    }
}
