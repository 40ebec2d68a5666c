/*
 * Runs the match-screen intro animations: it caches scene objects once in InitializeUI, then
 * positions, resets and starts the CharacterMovement modules of two character roots, picked by
 * module ID, and plays Spine VS and hit-light clips. Other methods dereference the cached fields,
 * so InitializeUI must run first. Sequences built through CreateTrackedSequence go into a shared
 * list, so KillAllDOTweens can stop them along with tweens on the cached objects. A separate
 * looping fade blinks a localized tip, and at most one such fade is kept at a time.
 */
using System.Collections.Generic;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using AnimationState = Spine.AnimationState;
using Sequence = DG.Tweening.Sequence;

namespace Utility
{
    public class FightMatchAnimationModule
    {
        private Character _character;
        private Character _matchReadyCharacter;
        private Transform _root;
        
        private CanvasVibration _canvasVibration;
        
        private SafeAreaScaler _safeAreaScaler;
        
        private Text _txtTipText;
        private GameObject _txtTip;
        private Tweener _txtTipFadeTweener;
        /// <summary>
        /// Localization key looked up through LocalizationMGR each time the tip loop starts.
        /// </summary>
        private const string LocKeyTip = "397";
        
        /// <summary>
        /// Every sequence created through CreateTrackedSequence, kept until KillAllDOTweens kills
        /// and clears them.
        /// </summary>
        private readonly List<Sequence> _sequences = new();
        
        private RectTransform _playMatchLayer;
        private RectTransform  _characterMatchLayer;
        
        private SkeletonGraphic _spineVs;
        private SkeletonGraphic _spineVsStart;

        private GameObject _loopInfo1p;
        private GameObject _loopInfo2p;
        
        private Text _txtPlayerScore;
        private Text _txtOpponentScore;

        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root, Character character, Character matchReadyCharacter)
        {
            _root = root;
            _character = character;
            _matchReadyCharacter = matchReadyCharacter;
            
            // These lookups call GetComponent without a null check, so the named objects must
            // exist; the ?. lookups below leave their fields null when missing, and the tip and
            // layer fields are checked before use.
            _canvasVibration = cache.Select(root, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            _canvasVibration.InitializeUI();
            
            _safeAreaScaler = cache.Select(root, "SafeAreaRoot").GetComponent<SafeAreaScaler>();
            
            _loopInfo1p = cache.Select(root, "1p_loopInfo");
            _loopInfo2p = cache.Select(root, "2p_loopInfo");
            
            _txtPlayerScore = cache.Select(root, "txt_PlayerScore")?.GetComponent<Text>();
            _txtOpponentScore = cache.Select(root, "txt_OpponentScore")?.GetComponent<Text>();
            
            _txtTip = cache.Select(root, "txt_tip");
            if (_txtTip != null)
            {
                // _txtTipText stays null when there is no tip object, which makes
                // StartTxtTipFadeLoop return early.
                _txtTipText = _txtTip.GetComponent<Text>();
            }
            
            _playMatchLayer = cache.Select(root, "PlayMatchLayer")?.GetComponent<RectTransform>();
            _characterMatchLayer = cache.Select(root, "CharacterMatchLayer")?.GetComponent<RectTransform>();
            
            _spineVs = cache.Select(root, "spine_Vs").GetComponent<SkeletonGraphic>();
            _spineVsStart = cache.Select(root, "spine_VsStart").GetComponent<SkeletonGraphic>();
        }
        

        public void SetupShowCanvasMovements()
        {
            foreach (var character in _character.FindModules<CharacterMovement>())
            {
                // Module 6 carries the spine_Vs child; the score panels are the parents of the
                // score texts, and the loop info panels go to y 675, which
                // PrepareAndPlayLoopInfoAnimation later undoes.
                if (character.CharacterModuleID == 6)
                {
                    character.transform.Find("spine_Vs").gameObject.SetActive(true);
                    _txtPlayerScore.transform.parent.gameObject.SetActive(true);
                    _txtOpponentScore.transform.parent.gameObject.SetActive(true);
                    _loopInfo1p.transform.localPosition = new Vector3(0, 675f, 0);
                    _loopInfo2p.transform.localPosition = new Vector3(0, 675f, 0);
                }
                // Every module starts moving, module 6 included.
                character.DoMovement();
            }
        }

        public void ResetCharacterMovements()
        {
            foreach (var character in _character.FindModules<CharacterMovement>())
            {
                character.ResetModule();
            }
            foreach (var character in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                character.ResetModule();
                // SetMatchEntranceAnimation adds impact listeners to these modules, so clearing
                // them here keeps impacts from stacking on the next run.
                character.OnComplete.RemoveAllListeners();
            }
        }

        public void SetVsStartActive(bool active)
        {
            if (_spineVsStart != null)
            {
                _spineVsStart.gameObject.SetActive(active);
            }
        }

        public void PlayVsStartAnimation()
        {
            if (_spineVsStart != null)
            {
                _spineVsStart.gameObject.SetActive(true);
                // Reinitializing before setting the clip restarts it from a fresh skeleton each
                // call; the clip plays once on track 0 without looping.
                _spineVsStart.Initialize(true);
                _spineVsStart.AnimationState.SetAnimation(0, "vs_start", false);
            }
        }
        
        public void HideTip()
        {
            if (_txtTip != null)
            {
                _txtTip.SetActive(false);
            }

            // Stopping also restores full alpha, so the next show starts opaque.
            StopTxtTipFadeLoop();
        }

        public void DoOutMovementForCharacter(int moduleID)
        {
            // Moves out only the modules whose ID matches; with no match nothing happens.
            foreach (var character in _character.FindModules<CharacterMovement>())
            {
                if (character.CharacterModuleID == moduleID)
                {
                    character.DoOutMovement();
                }
            }
        }

        public void DoOutMovementForMatchReady(int moduleID)
        {
            foreach (var character in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                if (character.CharacterModuleID == moduleID)
                {
                    character.DoOutMovement();
                }
            }
        }
        
        public void DoMovementForMatchReadyExcept(int excludeModuleID)
        {
            // Starts every match-ready module except the one with the given ID.
            foreach (var character in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                if (character.CharacterModuleID != excludeModuleID)
                {
                    character.DoMovement();
                }
            }
        }

        public void PlayerSetMatchOrderAnimation()
        {
            // Module IDs map to fixed paths: even IDs drop from above over 0.33s with no delay,
            // and odd IDs slide in from the right after a delay. The odd timings all end together,
            // since 0.11+0.33, 0.22+0.22 and 0.33+0.11 each give 0.44s, while the even ones land
            // at 0.33s. IDs outside 0 to 7 keep their previous settings.
            foreach (var character in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                if (character.CharacterModuleID == 0)
                {
                    character.SetOriginalPoint(new Vector3(0, 1053f, 0));
                    character.SetTargetPoint(new Vector3(0, 0, 0));
                    character.SetDuration(0.33f);
                    character.SetDelayTime(0f);
                }
                else if (character.CharacterModuleID == 2)
                {
                    character.SetOriginalPoint(new Vector3(-320f, 1175f, 0));
                    character.SetTargetPoint(new Vector3(-320f, 25f, 0));
                    character.SetDuration(0.33f);
                    character.SetDelayTime(0f);
                }
                else if (character.CharacterModuleID == 4)
                {
                    character.SetOriginalPoint(new Vector3(0, 1175f, 0));
                    character.SetTargetPoint(new Vector3(0, 25f, 0));
                    character.SetDuration(0.33f);
                    character.SetDelayTime(0f);
                }
                else if (character.CharacterModuleID == 6)
                {
                    character.SetOriginalPoint(new Vector3(320f, 1175f, 0));
                    character.SetTargetPoint(new Vector3(320f, 25f, 0));
                    character.SetDuration(0.33f);
                    character.SetDelayTime(0f);
                }
                else if (character.CharacterModuleID == 1)
                {
                    character.SetOriginalPoint(new Vector3(1800f, 0, 0));
                    character.SetTargetPoint(new Vector3(0, 0, 0));
                    character.SetDuration(0.33f);
                    character.SetDelayTime(0.11f);
                }
                else if (character.CharacterModuleID == 3)
                {
                    character.SetOriginalPoint(new Vector3(1060f, 25f, 0));
                    character.SetTargetPoint(new Vector3(-320f, 25f, 0));
                    character.SetDuration(0.33f);
                    character.SetDelayTime(0.11f);
                }
                else if (character.CharacterModuleID == 5)
                {
                    character.SetOriginalPoint(new Vector3(1060f, 25f, 0));
                    character.SetTargetPoint(new Vector3(0, 25f, 0));
                    character.SetDuration(0.22f);
                    character.SetDelayTime(0.22f);
                }
                else if (character.CharacterModuleID == 7)
                {
                    character.SetOriginalPoint(new Vector3(1060f, 25f, 0));
                    character.SetTargetPoint(new Vector3(320f , 25f, 0));
                    character.SetDuration(0.11f);
                    character.SetDelayTime(0.33f);
                }
                // Each module is reset and stripped of entrance listeners here, so no impact fires
                // during this slide.
                character.ResetModule();
                character.OnComplete.RemoveAllListeners();
            }

            // Starting happens in a second pass, so every module is configured and reset before
            // any begins.
            foreach (var character in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                character.DoMovement();
            }
        }

        public void SetMatchEntranceAnimation(SkeletonGraphic[] characterHitLightList, SkeletonGraphic[] playerHitLightList)
        {
            foreach (var movement in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                // Modules without a spec keep their current path but are still reset; this method
                // only prepares the movements and starts none of them.
                if (VsEntranceSpec.TryGet(movement.CharacterModuleID, out var spec))
                {
                    movement.SetOriginalPoint(spec.Origin);
                    movement.SetTargetPoint(spec.Target);
                    movement.SetDuration(spec.Duration);
                    movement.SetDelayTime(spec.Delay);
                    // Clearing first keeps repeated calls from stacking impact callbacks.
                    movement.OnComplete.RemoveAllListeners();

                    if (spec.HasImpact)
                    {
                        // The callback receives the arriving movement, so the punch scales that
                        // module's own transform.
                        var arrived = movement;
                        movement.OnComplete.AddListener(_ => PlayEntranceImpact(arrived, spec, characterHitLightList, playerHitLightList));
                    }
                }

                movement.ResetModule();
            }
        }

        private void PlayEntranceImpact(CharacterMovement movement, VsEntranceSpec spec,
            SkeletonGraphic[] characterHitLightList, SkeletonGraphic[] playerHitLightList)
        {
            // An empty sound name plays nothing.
            if (!string.IsNullOrEmpty(spec.ImpactSfx))
                SoundEvent.Trigger(SoundEventType.PlaySE, SceneType.MatchScene, SoundStateType.MatchProcess, spec.ImpactSfx);

            var impact = CreateTrackedSequence();
            if (spec.Vibrate)
                _canvasVibration.DoVibrationScale(0.23f, 20f, _safeAreaScaler.GetScale());
            // Punch: scale up to 1.3, then back to 1, 0.115s each, so the hit light starts 0.23s
            // after arrival.
            impact.Append(movement.transform.DOScale(1.3f, 0.115f).SetEase(Ease.OutQuad));
            impact.Append(movement.transform.DOScale(1, 0.115f).SetEase(Ease.InQuad));

            // The spec picks which hit-light array and which index in it to play.
            var lights = spec.UseCharacterLights ? characterHitLightList : playerHitLightList;
            impact.OnComplete(() => PlayHitLight(lights, spec.HitLightIndex, spec.HitLightAnim));
        }

        private void PlayHitLight(SkeletonGraphic[] hitLightList, int index, string animationName)
        {
            // A null array, an index at or beyond its length, or an empty slot is ignored.
            if (hitLightList == null || hitLightList.Length <= index || hitLightList[index] == null)
                return;

            hitLightList[index].gameObject.SetActive(true);
            hitLightList[index].Initialize(true);
            if (hitLightList[index].AnimationState != null)
            {
                // The light hides itself again when its one-shot clip completes.
                hitLightList[index].AnimationState.SetAnimation(0, animationName, false).Complete += v => hitLightList[index].gameObject.SetActive(false);
            }
        }

        public void ResetMatchLayersPosition()
        {
            if (_playMatchLayer != null)
            {
                // Only x is zeroed; the vertical offset is kept.
                _playMatchLayer.anchoredPosition = new Vector2(0, _playMatchLayer.anchoredPosition.y);
            }
            if (_characterMatchLayer != null)
            {
                _characterMatchLayer.anchoredPosition = new Vector2(0, _characterMatchLayer.anchoredPosition.y);
            }
        }

        public void PrepareAndPlayLoopInfoAnimation()
        {
            foreach (var character in _character.FindModules<CharacterMovement>())
            {
                if (character.CharacterModuleID == 6)
                {
                    character.transform.Find("spine_Vs").gameObject.SetActive(false);
                    _txtPlayerScore.transform.parent.gameObject.SetActive(false);
                    _txtOpponentScore.transform.parent.gameObject.SetActive(false);
                    // Zero scale plus a move to y -925 sets up the pop-in that follows.
                    _loopInfo1p.transform.localScale = Vector3.zero;
                    _loopInfo2p.transform.localScale = Vector3.zero;
                    _loopInfo1p.transform.localPosition = new Vector3(0, -925f, 0);
                    _loopInfo2p.transform.localPosition = new Vector3(0, -925f, 0);
                }
            }
            // Sequenced, so 2p starts growing only after 1p finishes: 0.115s each, 0.23s total.
            // This runs even when no module 6 was found, scaling from the panels' current scale.
            var sequence = CreateTrackedSequence();
            sequence.Append(_loopInfo1p.transform.DOScale(1f, 0.115f).SetEase(Ease.OutQuad));
            sequence.Append(_loopInfo2p.transform.DOScale(1f, 0.115f).SetEase(Ease.OutQuad));
        }
        
        public void StartTxtTipFadeLoop()
        {
            if (_txtTipText == null || _txtTip == null)
                return;
            // Stopping any earlier loop first keeps a single fade tweener alive.
            StopTxtTipFadeLoop();
            _txtTip.SetActive(true);
            _txtTipText.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyTip);
            var color = _txtTipText.color;
            color.a = 1f;
            _txtTipText.color = color;
            // Fades alpha from 1 to 0 over 0.5s and back forever, one full blink per second;
            // SetUpdate(true) lets it keep running while Time.timeScale is zero.
            _txtTipFadeTweener = _txtTipText
                .DOFade(0f, 0.5f)
                .SetEase(Ease.Linear)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);
            // Registered with the nearest BaseUIController above it, inactive ones included; when
            // none is found, only _txtTipFadeTweener tracks the tween.
            _txtTipText.GetComponentInParent<BaseUIController>(true)
                ?.RegisterManagedTween(_txtTipFadeTweener);
        }

        public void StopTxtTipFadeLoop()
        {
            if (_txtTipFadeTweener != null)
            {
                // Kill(false) stops without jumping to the end value, so alpha is reset by hand
                // below.
                _txtTipFadeTweener.Kill(false);
                _txtTipFadeTweener = null;
            }
            if (_txtTipText != null)
            {
                var color = _txtTipText.color;
                color.a = 1f;
                _txtTipText.color = color;
            }
        }
        
        private Sequence CreateTrackedSequence()
        {
            var sequence = DOTween.Sequence();
            _sequences.Add(sequence);
            return sequence;
        }
        
        public void KillAllDOTweens()
        {
            StopTxtTipFadeLoop();
            foreach (var sequence in _sequences)
            {
                // Already-finished sequences are skipped; the list is emptied either way.
                if (sequence != null && sequence.IsActive())
                {
                    sequence.Kill(false);
                }
            }
            _sequences.Clear();
            // Killing by target also stops tweens started directly on these objects rather than
            // through a tracked sequence.
            if (_loopInfo1p != null)
                DOTween.Kill(_loopInfo1p.transform, false);
            if (_loopInfo2p != null)
                DOTween.Kill(_loopInfo2p.transform, false);
            if (_character != null)
                DOTween.Kill(_character.transform, false);
            if (_matchReadyCharacter != null)
                DOTween.Kill(_matchReadyCharacter.transform, false);
            if (_playMatchLayer != null)
                DOTween.Kill(_playMatchLayer, false);
            if (_characterMatchLayer != null)
                DOTween.Kill(_characterMatchLayer, false);
            DOTween.Kill(_root, false);
        }
    }
}
