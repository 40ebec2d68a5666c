/*
 * Plays the qualifying-result effect: it sets the overlay alpha for the tutorial and game mode,
 * passes the callback to the fraction module, starts a Spine intro that hands over to a loop, and
 * after a short delay fades this object in while it scales down from 2x to 1x. Initialization must
 * run first, because it finds the RectTransform and CanvasGroup that PlayAnimation and ResetModule
 * use.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using Spine.Unity;
using UnityEngine;

namespace Utility
{
    public class QualifyingResultFractionAnimationModule : CharacterModule
    {
        /// <summary>
        /// Start scale of the overlay; it shrinks from this value to 1.
        /// </summary>
        private float _scale = 2;
        /// <summary>
        /// Length in seconds of the fade and scale tweens.
        /// </summary>
        private float _time = 0.25f;
        private RectTransform img_OverBackground;
        private CanvasGroup _CanvasGroup;
        public CanvasGroup _cavOverBackground1;
        public QualifyingResultFractionModule resultFractionModule1;
        
        [SerializeField]
        private SkeletonGraphic skeletonGraphic;

        /// <summary>
        /// async void, so callers cannot await it; cb is stored as the fraction module's
        /// point-finish callback and is not called here.
        /// </summary>
        public async void PlayAnimation(bool isAwards, String status, Action cb)
        {
            // In the tutorial the overlay and all three fraction canvas groups are hidden.
            if (Utility.Singleton.Singleton<TutorialData>.Inst.IsTutorial)
            {
                _cavOverBackground1.alpha = 0;
                resultFractionModule1.canvasGroup.alpha = 0;
                resultFractionModule1.canvasGroup2.alpha = 0;
                resultFractionModule1.canvasGroup3.alpha = 0;
            }
            else
            {
                // The overlay is hidden for friend PK or when the card game type is 4 or 41, and
                // shown otherwise.
                _cavOverBackground1.alpha =
                    Utility.Singleton.Singleton<GameData>.Inst.IsFriendPK ||
                    (Utility.Singleton.Singleton<CacheData>.Inst.GetCardGameType() == 4 ||
                    Utility.Singleton.Singleton<CacheData>.Inst.GetCardGameType() == 41) ? 0 : 1;
            }
     
            var result = this.resultFractionModule1;
            // The exp callback is cleared before SetCallback, so only the point callback stays
            // registered.
            result.expFinishCallback = null;
            result.pointFinishCallback = cb;
            result.SetCallback();

            _CanvasGroup.alpha = 0;
            img_OverBackground.localScale = Vector3.one * _scale;
            skeletonGraphic.Initialize(true);
            // The intro track "<status>_results" plays once, and on completion the same track
            // switches to the looping "<status>_results_loop".
            skeletonGraphic.AnimationState.SetAnimation(0, status + "_results", false)
                .Complete += (trackEntry) =>
            {
                skeletonGraphic.AnimationState.SetAnimation(0, status + "_results_loop", true);
            };

            // The fade and scale-in start 500 ms after the Spine intro begins.
            await UniTask.Delay(500);

            Sequence sequence = DOTween.Sequence();
            // SetLink ties the sequence to this GameObject's lifetime; the fade and the scale run
            // together over _time.
            sequence.SetLink(gameObject)
                .Join(_CanvasGroup.DOFade(1, _time))
                .Join(img_OverBackground.transform.DOScale(Vector3.one, _time)).SetEase(Ease.InOutQuad)
                .onComplete = () =>
                {
                };
        }

        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
        }

        public override void ResetModule()
        {
            base.ResetModule();
            this.Character.FindModule<CharacterFader>().ResetModule();
            // Sets the overlay back to its 2x start scale so the next PlayAnimation begins from
            // the same state.
            img_OverBackground.transform.localScale = new Vector3(_scale, _scale, _scale);
        }

        private void InitializeUI()
        {
            // Both components come from this object itself, so it must carry a CanvasGroup.
            img_OverBackground =
                gameObject.GetComponent<RectTransform>();
            _CanvasGroup = gameObject.GetComponent<CanvasGroup>();
        }
    }
}
