/*
 * Builds a match result panel from a result string such as "victory", "defeat" or "tie", and
 * optional per-character result codes. UpdateInfoBoxByResult picks the info box and title sprites.
 * SetDataMain loads up to three Spine icons, and each plays a one-shot "end_game_screen_"
 * animation followed by its looping version. PlayAnimation starts the main skeleton and fades and
 * shrinks the panel in after a delay. Initialization must run before PlayAnimation or ResetModule,
 * because it caches the RectTransform and CanvasGroup those methods use.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine;
using Spine.Unity;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class FriendPKResultFractionAnimationModule : CharacterModule
    {
        /// <summary>
        /// Not serialized, so it stays null until InitializeUI fetches the RectTransform from this
        /// same GameObject; the entrance tween scales it.
        /// </summary>
        private RectTransform _imgOverBackground;
        private CanvasGroup _canvasGroup;

        [SerializeField] SkeletonGraphic skeletonGraphic;
        [SerializeField] SkeletonGraphic _spineIcon1;
        [SerializeField] SkeletonGraphic _spineIcon2;
        [SerializeField] SkeletonGraphic _spineIcon3;
        [SerializeField] Image _imgInfoBox;
        [SerializeField] Image _imgOverTitleTxt;
        [SerializeField] Sprite _spriteInfoBoxVictory;
        [SerializeField] Sprite _spriteInfoBoxDefeat;
        [SerializeField] Sprite _spriteInfoBoxTie;
        [SerializeField] Sprite _spriteInfoBoxVictoryText;
        [SerializeField] Sprite _spriteInfoBoxDefeatText;
        [SerializeField] Sprite _spriteInfoBoxTieText;

        private const string RESULT_TYPE_VICTORY = "victory";
        private const string RESULT_TYPE_DEFEAT = "defeat";
        private const string RESULT_TYPE_TIE = "tie";
        private const string SPINE_ANIM_END_GAME_PREFIX = "end_game_screen_";
        private const string SPINE_ANIM_LOOP_SUFFIX = "_loop";

        /// <summary>
        /// The panel is shown at double size and shrinks to 1 during the entrance; ResetModule puts
        /// it back to this value.
        /// </summary>
        private const float InitialScale = 2f;
        private const float AnimationDuration = 0.25f;
        private const int EntranceDelayMs = 500;

        /// <summary>
        /// The callback runs when the main skeleton's one-shot "&lt;status&gt;_results" animation
        /// completes, which is independent of the fade and scale tween. For example, status
        /// "victory" plays "victory_results" once, then "victory_results_loop".
        /// </summary>
        public async UniTaskVoid PlayAnimation(bool isAwards, string status, Action cb)
        {
            // The panel is hidden and enlarged before the delay, so it shows nothing during the
            // 500 ms wait and then grows in from this state.
            _canvasGroup.alpha = 0f;
            _imgOverBackground.localScale = Vector3.one * InitialScale;

            // The skeleton is reinitialized before track 0 is set, so each call starts the
            // one-shot animation again.
            skeletonGraphic.Initialize(true);
            var trackEntry = skeletonGraphic.AnimationState.SetAnimation(0, status + "_results", false);
            // The handler is attached to this one-shot entry only, so it runs once per
            // PlayAnimation call and swaps in the looping animation before invoking cb.
            trackEntry.Complete += delegate
            {
                skeletonGraphic.AnimationState.SetAnimation(0, status + "_results_loop", true);
                cb();
            };
            // The delay is tied to this object's destroy token, so destroying it during the wait
            // cancels the await and the tween below is never created.
            await UniTask.Delay(EntranceDelayMs, cancellationToken: this.GetCancellationTokenOnDestroy());

            // Join runs the fade and the scale together over 0.25 s. SetLink ties the tween's
            // lifetime to this GameObject.
            DOTween.Sequence()
                .Join(_canvasGroup.DOFade(1f, AnimationDuration))
                .Join(_imgOverBackground.DOScale(Vector3.one, AnimationDuration))
                .SetEase(Ease.InOutQuad)
                .SetLink(gameObject);
        }
        /// <summary>
        /// All parameters are optional. A null resultType matches no sprite, so the info box is
        /// left unchanged, and it also produces the animation name "end_game_screen_".
        /// </summary>
        public void SetDataMain(List<SkeletonDataAsset> characterSkillInfos = null, 
                                string resultType = null, 
                                List<int> resultTypeList = null)
        {
            UpdateInfoBoxByResult(resultType);

            // Per-character codes are only read when exactly three skeleton assets are given. Any
            // other count falls to the else branch, which drives icon 1 alone from resultType.
            if (characterSkillInfos != null && characterSkillInfos.Count == 3)
            {
                if (_spineIcon1 != null && characterSkillInfos != null && characterSkillInfos.Count > 0 )
                {
                    // Each code overrides the shared result: 0 means defeat, 1 victory and 2 tie,
                    // and any other value keeps resultType. For example, resultType "tie" with
                    // codes [1,0,5] gives "victory", "defeat" and "tie" for icons 1 to 3.
                    string actionType = resultType;
                    if(resultTypeList != null && resultTypeList.Count > 0)
                    {
                        if (resultTypeList[0] == 0)
                        {
                            actionType = RESULT_TYPE_DEFEAT;
                        }
                        else if (resultTypeList[0] == 1)
                        {
                            actionType = RESULT_TYPE_VICTORY;
                        }
                        else if (resultTypeList[0] == 2)
                        {
                            actionType = RESULT_TYPE_TIE;
                        }
                    }
                    
                    // The asset is assigned before Initialize, so the icon rebuilds with this
                    // character's skeleton before the animation is set.
                    _spineIcon1.skeletonDataAsset = characterSkillInfos[0];
                    _spineIcon1.Initialize(true);
                    // The one-shot name is "end_game_screen_" plus the action, for example
                    // "end_game_screen_defeat", and the loop adds "_loop". The lambda captures
                    // this block's own actionType.
                    var trackEntry = _spineIcon1.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + actionType, false);
                    trackEntry.Complete += v =>
                    {
                        _spineIcon1.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + actionType + SPINE_ANIM_LOOP_SUFFIX, true);
                    };
                }
                if (_spineIcon2 != null && characterSkillInfos != null && characterSkillInfos.Count > 1)
                {
                    string actionType = resultType;
                    if (resultTypeList != null && resultTypeList.Count > 1)
                    {
                        if (resultTypeList[1] == 0)
                        {
                            actionType = RESULT_TYPE_DEFEAT;
                        }
                        else if (resultTypeList[1] == 1)
                        {
                            actionType = RESULT_TYPE_VICTORY;
                        }
                        else if (resultTypeList[1] == 2)
                        {
                            actionType = RESULT_TYPE_TIE;
                        }
                    }

                    _spineIcon2.skeletonDataAsset = characterSkillInfos[1];
                    _spineIcon2.Initialize(true);
                    var trackEntry = _spineIcon2.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + actionType, false);
                    trackEntry.Complete += v =>
                    {
                        _spineIcon2.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + actionType + SPINE_ANIM_LOOP_SUFFIX, true);
                    };
                }
                if (_spineIcon3 != null && characterSkillInfos != null && characterSkillInfos.Count > 2)
                {
                    string actionType = resultType;
                    if (resultTypeList != null && resultTypeList.Count > 0 && resultTypeList.Count ==3)
                    {
                        if (resultTypeList[2] == 0)
                        {
                            actionType = RESULT_TYPE_DEFEAT;
                        }
                        else if (resultTypeList[2] == 1)
                        {
                            actionType = RESULT_TYPE_VICTORY;
                        }
                        else if (resultTypeList[2] == 2)
                        {
                            actionType = RESULT_TYPE_TIE;
                        }
                    }

                    _spineIcon3.skeletonDataAsset = characterSkillInfos[2];
                    _spineIcon3.Initialize(true);
                    var trackEntry = _spineIcon3.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + actionType, false);
                    trackEntry.Complete += v =>
                    {
                        _spineIcon3.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + actionType + SPINE_ANIM_LOOP_SUFFIX, true);
                    };
                }
            }
            else
            {
                // Here resultTypeList is ignored; only the first asset is used, with the shared
                // resultType. A null list leaves all icons untouched.
                if (_spineIcon1 != null && characterSkillInfos != null && characterSkillInfos.Count > 0)
                {
                    _spineIcon1.skeletonDataAsset = characterSkillInfos[0];
                    _spineIcon1.Initialize(true);
                    var trackEntry = _spineIcon1.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + resultType, false);
                    trackEntry.Complete += v =>
                    {
                        _spineIcon1.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + resultType + SPINE_ANIM_LOOP_SUFFIX, true);
                    };
                }
            }
        }

        #region UNITY FUNCS

        /// <summary>
        /// The base setup runs first, then the components on this GameObject are cached for the
        /// animation methods.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();

            InitializeUI();
        }

        public override void ResetModule()
        {
            base.ResetModule();

            // This resets the CharacterFader module found on the same Character and restores the
            // enlarged scale. Canvas alpha is not reset here; PlayAnimation sets it to 0 itself.
            Character.FindModule<CharacterFader>().ResetModule();
            _imgOverBackground.localScale = Vector3.one * InitialScale;
        }
        #endregion

        #region PRIVATE FUNCS

        private void InitializeUI()
        {
            _imgOverBackground = gameObject.GetComponent<RectTransform>();
            _canvasGroup = gameObject.GetComponent<CanvasGroup>();
        }

        /// <summary>
        /// The background and title sprites are chosen from the same result string. An unknown
        /// value maps to null, and the null checks below then keep whatever sprites were shown
        /// before.
        /// </summary>
        private void UpdateInfoBoxByResult(string resultType)
        {
            if (_imgInfoBox != null)
            {
                var spriteBackground = resultType switch
                {
                    RESULT_TYPE_VICTORY => _spriteInfoBoxVictory,
                    RESULT_TYPE_DEFEAT => _spriteInfoBoxDefeat,
                    RESULT_TYPE_TIE => _spriteInfoBoxTie,
                    _ => null
                };
                if (spriteBackground != null)
                {
                    _imgInfoBox.sprite = spriteBackground;
                }

                var spriteText = resultType switch
                {
                    RESULT_TYPE_VICTORY => _spriteInfoBoxVictoryText,
                    RESULT_TYPE_DEFEAT => _spriteInfoBoxDefeatText,
                    RESULT_TYPE_TIE => _spriteInfoBoxTieText,
                    _ => null
                };
                if (spriteText != null)
                {
                    _imgOverTitleTxt.sprite = spriteText;
                }
            }
        }
        #endregion
    }
}
