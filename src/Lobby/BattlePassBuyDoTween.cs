/*
 * Loops a two-card swap animation: every 2 seconds the front card lifts and slides back to the
 * rear slot while the rear card rises and slides forward, and partway through, the parents'
 * sibling order flips so the other card draws on top. Initialize must run first, because it caches
 * the two RectTransforms, CanvasGroups and item components plus their resting anchored positions,
 * which every later step reuses. StartLoopSwap runs LoopAsync under a fresh
 * CancellationTokenSource; StopLoopSwap cancels it, kills any running Sequence and snaps both
 * cards back to the resting layout. _isForward tracks which card is in front and flips after each
 * completed swap. BattlePassEvent messages start or stop the loop only while IsRunning is true.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Utility.Event;

namespace Lobby
{
    public class BattlePassBuyDoTween : MonoBehaviour, IEventListener<BattlePassEvent>
    {
        private const string NodeBuyGiftLeftMove = "BuyGiftLeftMove";
        private const string NodeBuyGiftRightMove = "BuyGiftRightMove";
        /// <summary>
        /// Length in seconds of one swap; the tween drives a progress value from 0 to 1 over this
        /// time.
        /// </summary>
        private const float AnimationDuration = 0.56f;
        private const float LoopDelaySeconds = 2f;
        /// <summary>
        /// The front card spends the first 38% of progress lifting by FrontLiftOffset, tilting to
        /// FrontLiftAngle degrees and shrinking to FrontLiftScale. It spends the rest travelling to
        /// the rear slot.
        /// </summary>
        private const float FrontLiftProgress = 0.38f;
        private const float FrontLiftAngle = 0.6f;
        private const float FrontLiftScale = 0.98f;
        /// <summary>
        /// The rear card spends the first 40% of progress rising to the front slot plus
        /// RearRiseOffset while tilting the other way. It spends the rest settling into the front
        /// slot.
        /// </summary>
        private const float RearRiseProgress = 0.4f;
        private const float RearRiseAngle = -0.6f;
        /// <summary>
        /// At 70% progress the draw order of the two parents is swapped, so the cards cross over
        /// visually while both are still moving.
        /// </summary>
        private const float SwapLayerProgress = 0.7f;
        private static readonly Vector2 FrontLiftOffset = new Vector2(-10f, 5f);
        private static readonly Vector2 RearRiseOffset = new Vector2(10f, 6f);

        /// <summary>
        /// Passed to Utilities.Select together with the node names when InitializeUI looks up the
        /// two card nodes.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        public int SelfLevel;

        /// <summary>
        /// Gates OnEventTrigger: open and reset events are ignored unless this is true. Reset sets
        /// it back to false.
        /// </summary>
        public bool IsRunning;
        
        private RectTransform _buyGiftLeftMove;
        private RectTransform _buyGiftRightMove;
        private CanvasGroup _buyGiftLeftGroup;
        private CanvasGroup _buyGiftRightGroup;
        private BattlePassBuyGitItem _buyGiftLeftItem;
        private BattlePassBuyGitItem _buyGiftRightItem;

        private Vector2 _vector2Left;
        private Vector2 _vector2Right;
        private CancellationTokenSource _cts;
        /// <summary>
        /// True while the left card is the front one. Both Reset and StopLoopSwap set it back to
        /// true, matching the resting layout.
        /// </summary>
        private bool _isForward = true;
        /// <summary>
        /// The sequence that is currently playing. PlaySwapAnimationAsync compares it with its own
        /// sequence after awaiting, to tell whether it was killed or replaced.
        /// </summary>
        private Sequence _sequence;

        /// <summary>
        /// Cancels the loop's delay. The sequence itself is linked to this GameObject through
        /// SetLink, so DOTween kills it when the object is destroyed.
        /// </summary>
        private void OnDestroy()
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
            Reset();
        }

        /// <summary>
        /// Returns to the resting state. StopLoopSwap already restores poses, sibling order and
        /// award display; this method also clears IsRunning and SelfLevel.
        /// </summary>
        public void Reset()
        {
            StopLoopSwap();
            _isForward = true;
            IsRunning  = false;
            _buyGiftLeftMove.anchoredPosition = _vector2Left;
            _buyGiftRightMove.anchoredPosition = _vector2Right;
            // In Unity UI a higher sibling index renders later, so index 1 puts the left card on
            // top.
            _buyGiftLeftMove.parent.SetSiblingIndex(1);
            _buyGiftRightMove.parent.SetSiblingIndex(0);
            SelfLevel = 0;
        }

        public void StartLoopSwap()
        {
            // Stopping first means a second StartLoopSwap never leaves two loops or two sequences
            // running at once.
            StopLoopSwap();
            _isForward = true;
            _cts       = new CancellationTokenSource();
            LoopAsync(_cts.Token).Forget();
        }

        public void StopLoopSwap()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            // Nulling _sequence makes an in-progress PlaySwapAnimationAsync see a mismatch after
            // its await, so it skips flipping _isForward.
            _sequence?.Kill();
            _sequence = null;
            var leftParent = _buyGiftLeftMove.parent;
            var rightParent = _buyGiftRightMove.parent;
            leftParent.SetSiblingIndex(1);
            rightParent.SetSiblingIndex(0);
            _buyGiftLeftMove.anchoredPosition  = _vector2Left;
            _buyGiftRightMove.anchoredPosition = _vector2Right;
            ResetPose(_buyGiftLeftMove);
            ResetPose(_buyGiftRightMove);
            _buyGiftLeftGroup.alpha  = 1;
            _buyGiftRightGroup.alpha = 1;
            // The level award is shown only on the card in front, which is the left one at rest.
            _buyGiftLeftItem.ShowLevelAward(true);
            _buyGiftRightItem.ShowLevelAward(false);
            _isForward = true;
        }
        
        public void OnEventTrigger(BattlePassEvent events)
        {
            switch (events.Type)
            {
                case BattlePassType.OpenBuyDotween:
                    if (IsRunning)
                    {
                        StartLoopSwap();
                    }
                    break;
                case BattlePassType.ResetBuyDotween:
                    if (IsRunning)
                    {
                        StopLoopSwap();
                    }
                    break;
            }
        }

        /// <summary>
        /// The anchored positions read here become the fixed front and rear slots for every later
        /// swap and reset.
        /// </summary>
        private void InitializeUI()
        {
            _buyGiftLeftMove   = Utilities.Select(RootTransformCache, transform, NodeBuyGiftLeftMove).GetComponent<RectTransform>();
            _buyGiftRightMove  = Utilities.Select(RootTransformCache, transform, NodeBuyGiftRightMove).GetComponent<RectTransform>();
            _buyGiftLeftGroup  = Utilities.Select(RootTransformCache, transform, NodeBuyGiftLeftMove).GetComponent<CanvasGroup>();
            _buyGiftRightGroup = Utilities.Select(RootTransformCache, transform, NodeBuyGiftRightMove).GetComponent<CanvasGroup>();
            _buyGiftLeftItem   = _buyGiftLeftMove.parent.GetComponent<BattlePassBuyGitItem>();
            _buyGiftRightItem  = _buyGiftRightMove.parent.GetComponent<BattlePassBuyGitItem>();
            _vector2Left       = _buyGiftLeftMove.anchoredPosition;
            _vector2Right      = _buyGiftRightMove.anchoredPosition;
        }

        private void RegisterEvent()
        {
            EventMGR.Subscribe<BattlePassEvent>(this);
        }

        private void UnregisterEvent()
        {
            EventMGR.UnSubscribe<BattlePassEvent>(this);
        }

        /// <summary>
        /// frontPos and rearPos are always the left and right resting slots, while front and rear
        /// pick whichever card currently sits there. After a forward swap the right card is in the
        /// left slot, so the next swap, with _isForward false, moves it back.
        /// </summary>
        private async UniTask PlaySwapAnimationAsync()
        {
            RectTransform front     = _isForward ? _buyGiftLeftMove : _buyGiftRightMove;
            RectTransform rear      = _isForward ? _buyGiftRightMove : _buyGiftLeftMove;
            Vector2       frontPos  = _vector2Left;
            Vector2       rearPos   = _vector2Right;
            bool          isLayerSwapped = false;
            Sequence      sequence  = DOTween.Sequence();
            _sequence = sequence;
            sequence.SetLink(gameObject);
            // Eases progress from 0 to 1 with InOutCubic, and each update poses both cards from
            // that one value, so they stay in step.
            sequence.Append(DOVirtual.Float(0f, 1f, AnimationDuration, progress =>
            {
                ApplyFrontPose(front, frontPos, rearPos, progress);
                ApplyRearPose(rear, frontPos, rearPos, progress);

                // isLayerSwapped ensures the draw-order swap happens exactly once, the first time
                // eased progress passes 0.7.
                if (isLayerSwapped == false && progress >= SwapLayerProgress)
                {
                    isLayerSwapped = true;
                    OnSwapCallback();
                }
            }).SetEase(Ease.InOutCubic));
            // If the float tween finished without ever reporting progress of 0.7 or more, the
            // layer swap runs here. Rotation and scale are then cleared, while the final positions
            // stay.
            sequence.AppendCallback(() =>
            {
                if (isLayerSwapped == false)
                {
                    OnSwapCallback();
                }

                ResetPose(_buyGiftLeftMove);
                ResetPose(_buyGiftRightMove);
            });

            await sequence.AsyncWaitForCompletion();
            // A kill from StopLoopSwap, or a newer sequence, means this swap did not finish
            // normally, so the direction must not flip.
            if (_sequence != sequence)
            {
                return;
            }

            _sequence = null;
            _isForward = !_isForward;
        }
        
        /// <summary>
        /// Worked example: progress 0.19 gives t = 0.5, so the card sits at frontPos + (-5, 2.5),
        /// angle 0.3, scale 0.99. At progress 0.69, moveT = 0.31 / 0.62 = 0.5, so it is halfway
        /// from the lifted point to rearPos.
        /// </summary>
        private static void ApplyFrontPose(RectTransform card, Vector2 frontPos, Vector2 rearPos, float progress)
        {
            Vector2 liftPos = frontPos + FrontLiftOffset;
            if (progress < FrontLiftProgress)
            {
                float t = progress / FrontLiftProgress;
                SetPose(card, Vector2.Lerp(frontPos, liftPos, t), Mathf.Lerp(0f, FrontLiftAngle, t), Mathf.Lerp(1f, FrontLiftScale, t));

                return;
            }

            float moveT = (progress - FrontLiftProgress) / (1f - FrontLiftProgress);
            SetPose(card, Vector2.Lerp(liftPos, rearPos, moveT), Mathf.Lerp(FrontLiftAngle, 0f, moveT), Mathf.Lerp(FrontLiftScale, 1f, moveT));
        }

        /// <summary>
        /// Scale stays at 1 throughout. At progress 0.2, t = 0.5, so the card is halfway from
        /// rearPos to frontPos + (10, 6) and tilted -0.3 degrees.
        /// </summary>
        private static void ApplyRearPose(RectTransform card, Vector2 frontPos, Vector2 rearPos, float progress)
        {
            Vector2 risePos = frontPos + RearRiseOffset;
            if (progress < RearRiseProgress)
            {
                float t = progress / RearRiseProgress;
                SetPose(card, Vector2.Lerp(rearPos, risePos, t), Mathf.Lerp(0f, RearRiseAngle, t), 1f);

                return;
            }

            float moveT = (progress - RearRiseProgress) / (1f - RearRiseProgress);
            SetPose(card, Vector2.Lerp(risePos, frontPos, moveT), Mathf.Lerp(RearRiseAngle, 0f, moveT), 1f);
        }

        /// <summary>
        /// The angle is in degrees around the z axis. The z scale stays 1, so only the on-screen
        /// size changes.
        /// </summary>
        private static void SetPose(RectTransform card, Vector2 position, float angle, float scale)
        {
            card.anchoredPosition = position;
            card.localRotation    = Quaternion.Euler(0f, 0f, angle);
            card.localScale       = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Clears only rotation and scale. The anchored position is left where the swap put it,
        /// because that position is the card's new slot.
        /// </summary>
        private static void ResetPose(RectTransform card)
        {
            card.localRotation = Quaternion.identity;
            card.localScale    = Vector3.one;
        }

        /// <summary>
        /// The 2000 ms delay uses scaled time on the Update loop. Cancelling the token ends the
        /// wait early. The swap is not tied to the token, so StopLoopSwap stops it by killing the
        /// sequence.
        /// </summary>
        private async UniTaskVoid LoopAsync(CancellationToken token)
        {
            while (token.IsCancellationRequested == false)
            {
                await UniTask.Delay((int)(LoopDelaySeconds * 1000), false, PlayerLoopTiming.Update, token);
                await PlaySwapAnimationAsync();
            }
        }

        /// <summary>
        /// Runs before _isForward flips. When the left card was in front, its parent drops to index
        /// 0 and the award display moves to the right card; otherwise the reverse happens.
        /// </summary>
        private void OnSwapCallback()
        {
            Transform leftParent  = _buyGiftLeftMove.parent;
            Transform rightParent = _buyGiftRightMove.parent;

            if (_isForward)
            {
                leftParent.SetSiblingIndex(0);
                rightParent.SetSiblingIndex(1);
            }
            else
            {
                leftParent.SetSiblingIndex(1);
                rightParent.SetSiblingIndex(0);
            }
            _buyGiftLeftItem.ShowLevelAward(!_isForward);
            _buyGiftRightItem.ShowLevelAward(_isForward);
        }
    }
}
