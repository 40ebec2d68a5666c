/*
 * Plays the result screen's intro for this GameObject. It first sets which backgrounds show, hands
 * the caller's callback to the fraction module and starts a Spine animation chosen by status. Half
 * a second later it fades in and shrinks the background from double size.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class ClubRaceGroupResultFractionAnimationModule : CharacterModule
    {
        private RectTransform img_OverBackground;

        private CanvasGroup _CanvasGroup;
        public CanvasGroup _cavOverBackground1;
        private float _scale = 2f;
        private float _time = 0.25f;

        public QUAMEDOR.ClubRaceGroupResultFractionModule resultFractionModule1;

        [SerializeField] private SkeletonGraphic skeletonGraphic;

        public async void PlayAnimation(bool isAwards, string status, Action cb)
        {
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                _cavOverBackground1.alpha = 0;
                resultFractionModule1.canvasGroup.alpha = 0;
                resultFractionModule1.canvasGroup2.alpha = 0;
                resultFractionModule1.canvasGroup3.alpha = 0;
            }
            else
            {
                // Friend PK, or card game type 4 or 41, hides this background; every other case
                // shows it.
                bool isTrainingOr3V3Pvp = Singleton<GameData>.Inst.IsFriendPK ||
                                          Singleton<CacheData>.Inst.GetCardGameType() == 4 ||
                                          Singleton<CacheData>.Inst.GetCardGameType() == 41;
                _cavOverBackground1.alpha = isTrainingOr3V3Pvp ? 0 : 1;
            }

            resultFractionModule1.expFinishCallback = null;
            // The caller's callback is attached to the points stage, and the exp callback is
            // cleared so an earlier one cannot fire.
            resultFractionModule1.pointFinishCallback = cb;
            resultFractionModule1.SetCallback();

            _CanvasGroup.alpha = 0;
            img_OverBackground.transform.localScale = Vector3.one * 2;
            skeletonGraphic.Initialize(true);
            // A status of "win" plays "win_results" once, then loops "win_results_loop".
            skeletonGraphic.AnimationState.SetAnimation(0, $"{status}_results", false).Complete += _ =>
            {
                skeletonGraphic.AnimationState.SetAnimation(0, $"{status}_results_loop", true);
            };
            await UniTask.Delay(500, false, PlayerLoopTiming.Update);
            Sequence sequence = DOTween.Sequence();
            // Linking ties the tween's lifetime to this GameObject, so destroying the object kills
            // the sequence.
            sequence.SetLink(this.gameObject);
            // The alpha goes from 0 to 1 and the scale from 2 to 1, both at once over 0.25
            // seconds.
            sequence.Join(_CanvasGroup.DOFade(1, _time))
                .Join(img_OverBackground.DOScale(Vector3.one, _time))
                .SetEase(Ease.InOutQuad).onComplete = () => { };
        }

        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
        }

        public override void ResetModule()
        {
            base.ResetModule();
            Character.FindModule<CharacterFader>().ResetModule();
            img_OverBackground.transform.localScale = new Vector3(_scale, _scale, _scale);
        }

        private void InitializeUI()
        {
            img_OverBackground = gameObject.GetComponent<RectTransform>();
            _CanvasGroup = gameObject.GetComponent<CanvasGroup>();
        }
    }
}
