/*
 * Plays the score result panel's entrance. PlayAnimation hides or shows the overlay background
 * depending on tutorial mode, wires the caller's callback into the fraction module, and puts the
 * panel at alpha 0 and double scale. It starts the Spine "{status}_results" animation, which
 * switches to its looping variant when it ends. It then either hands the entrance to
 * EntranceOverride or waits 500 ms and fades the panel in while scaling it to 1. For game types
 * that show no points, cb is also called when the Spine intro completes. Initialization must run
 * first, because it fetches this object's RectTransform and CanvasGroup.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 結算得分動畫模組
    /// </summary>
    public class ResultFractionAnimationModule : CharacterModule
    {
        #region 常數定義

        private const float InitialScale = 2f;
        private const float AnimationDuration = 0.25f;
        private const int EntranceDelayMs = 500;

        #endregion

        #region 公開屬性

        /// <summary>
        /// 進場覆寫。設定後 PlayAnimation 會改為呼叫此委派，
        /// 不再播放預設的淡入 + 縮放進場。
        /// 參數：_imgOverBackground 與 _canvasGroup。
        /// </summary>
        public Action<RectTransform, CanvasGroup> EntranceOverride { get; set; }

        #endregion

        #region 私有字段

        private RectTransform _imgOverBackground;
        private CanvasGroup _canvasGroup;

        [SerializeField] private CanvasGroup _cavOverBackground1;
        [SerializeField] private ResultFractionModule _resultFractionModule1;
        [SerializeField] private SkeletonGraphic skeletonGraphic;

        [SerializeField] private CanvasGroup _canvasGroupCharacter;

        #endregion

        #region 公共方法

        /// <summary>
        /// 播放結算動畫
        /// </summary>
        /// <param name="isAwards">是否為獎勵結算</param>
        /// <param name="status">狀態：win（勝利）、lose（失敗）、draw（平手）</param>
        /// <param name="cb">動畫完成回調</param>
        public async UniTaskVoid PlayAnimation(bool isAwards, string status, Action cb)
        {
            ConfigureModuleVisibility(isAwards);

            _resultFractionModule1.PointFinishCallback = () => { cb(); };
            _resultFractionModule1.SetCallback();

            // This is the starting state for the default entrance: alpha 0 and InitialScale (2x),
            // which the tween later brings to alpha 1 and scale 1. An EntranceOverride receives
            // the panel in this same state.
            _canvasGroup.alpha = 0;
            _imgOverBackground.localScale = Vector3.one * InitialScale;

            // Forces the SkeletonGraphic to reinitialize before a new animation is set on track 0.
            skeletonGraphic.Initialize(true);

            var isNoPointResult = CacheData.Inst.GetCardGameType() == CardGameType.AutoChess ||
                                  CacheData.Inst.GetCardGameType() == CardGameType.L4D ||
                                  CacheData.Inst.GetCardGameType() == CardGameType.SuperVS ||
                                  CacheData.Inst.GetCardGameType() == CardGameType.Boss ||
                                  CacheData.Inst.GetCardGameType() == CardGameType.Pve;
            // With status "win", this plays "win_results" once and, on completion, sets
            // "win_results_loop" looping on track 0. The handler is attached to this TrackEntry
            // only, so it fires once for the intro and not on every loop.
            skeletonGraphic.AnimationState.SetAnimation(0, $"{status}_results", false).Complete += (trackEntry) =>
            {
                skeletonGraphic.AnimationState.SetAnimation(0, $"{status}_results_loop", true);
                if (isNoPointResult)
                {
                    cb();
                }
            };

            // With an override set, the method returns before the delay and the default tween, so
            // the override alone decides how the panel becomes visible.
            if (EntranceOverride != null)
            {
                EntranceOverride(_imgOverBackground, _canvasGroup);
                return;
            }

            // If this object is destroyed during the wait, the method is cancelled and the fade-in
            // sequence is never created.
            await UniTask.Delay(EntranceDelayMs, cancellationToken: this.GetCancellationTokenOnDestroy());

            // Join runs the fade and the scale in parallel over 0.25 s with one InOutQuad ease;
            // SetLink stops the sequence along with this GameObject.
            DOTween.Sequence().Join(_canvasGroup.DOFade(1, AnimationDuration))
                .Join(_imgOverBackground.DOScale(Vector3.one, AnimationDuration))
                .SetEase(Ease.InOutQuad)
                .SetLink(gameObject);
        }

        /// <summary>
        /// 初始化結算得分動畫模組
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
        }

        public override void ResetModule()
        {
            base.ResetModule();
            // Also resets the character's CharacterFader module and puts the background back at
            // InitialScale, ready for another PlayAnimation.
            Character.FindModule<CharacterFader>().ResetModule();
            _imgOverBackground.localScale = Vector3.one * InitialScale;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 根據是否為教學模式配置模塊顯示
        /// </summary>
        /// <param name="isAwards">是否為獎勵模式</param>
        private void ConfigureModuleVisibility(bool isAwards)
        {
            // During a tutorial the first overlay is hidden by setting alpha to 0; otherwise it is
            // shown at alpha 1. Its GameObject stays active in both cases.
            if (TutorialData.Inst.IsTutorial)
            {
                _cavOverBackground1.alpha = 0;
                return;
            }

            _cavOverBackground1.alpha = 1;
        }

        /// <summary>
        /// 初始化界面組件
        /// </summary>
        private void InitializeUI()
        {
            // Both components come from this GameObject itself, so the background that gets faded
            // and scaled is this module's own object.
            _imgOverBackground = this.gameObject.GetComponent<RectTransform>();
            _canvasGroup = this.gameObject.GetComponent<CanvasGroup>();
        }

        #endregion
    }
}
