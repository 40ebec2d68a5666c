/*
 * Drives the animations of a match screen: it looks up named UI objects under a root once, then
 * plays, resets and retargets the CharacterMovement modules of two characters, picking each module
 * by its numeric CharacterModuleID. It also plays Spine "vs" and hit-light animations, a blinking
 * localized tip and a scale-in of two loop-info objects. InitializeUI must run first, because
 * every other method reads the fields it fills. Sequences that this class builds are kept in one
 * list, so KillAllDOTweens can kill them together with any tween whose target is one of the cached
 * transforms.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Utility.Localization;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// Declares no base class, so it is not a component: its owner creates it, calls InitializeUI
    /// once, and later calls KillAllDOTweens to stop what it started.
    /// </summary>
    public class ClubRaceGroupAnimationModule
    {
        /// <summary>
        /// Lineup whose modules run the show, hide and out movements; module 6 also carries the
        /// spine_Vs child.
        /// </summary>
        private Character _character;
        /// <summary>
        /// Lineup whose modules get their origin, target, timing and OnComplete listeners rewritten
        /// before each entrance or match-order animation.
        /// </summary>
        private Character _matchReadyCharacter;
        private Transform _root;

        // UI Stuff
        private CanvasVibration _canvasVibration;
        private SafeAreaScaler _safeAreaScaler;
        private Text _txtTipText;
        private GameObject _txtTip;
        private Tweener _txtTipFadeTweener;
        /// <summary>
        /// Key passed to the localization manager for the tip text.
        /// </summary>
        private const string LocKeyTip = "397";
        private RectTransform _playMatchLayer;
        private RectTransform _characterMatchLayer;
        private SkeletonGraphic _spineVs;
        private SkeletonGraphic _spineVsStart;

        private GameObject _loopInfo1p;
        private GameObject _loopInfo2p;
        private Text _txtPlayerScore;
        private Text _txtOpponentScore;

        /// <summary>
        /// Every sequence from CreateTrackedSequence is added here; only KillAllDOTweens empties
        /// the list, so without it the list keeps growing across calls.
        /// </summary>
        private readonly List<Sequence> _sequences = new List<Sequence>();

        /// <summary>
        /// Lookups chained with ?. leave the field null when Utilities.Select returns null, and
        /// later code checks those fields first; ScaledContentWrapper, SafeAreaRoot, spine_Vs and
        /// spine_VsStart call GetComponent directly, so Select must return an object for them.
        /// </summary>
        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root, Character character, Character matchReadyCharacter)
        {
            _root = root;
            _character = character;
            _matchReadyCharacter = matchReadyCharacter;
            
            _canvasVibration = Utilities.Select(cache, root, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            // Set up here because PlayEntranceImpact later calls DoVibrationScale on it.
            _canvasVibration.InitializeUI();
            
            _safeAreaScaler = Utilities.Select(cache, root, "SafeAreaRoot").GetComponent<SafeAreaScaler>();

            _loopInfo1p = Utilities.Select(cache, root, "1p_loopInfo");
            _loopInfo2p = Utilities.Select(cache, root, "2p_loopInfo");
            _txtPlayerScore = Utilities.Select(cache, root, "txt_PlayerScore")?.GetComponent<Text>();
            _txtOpponentScore = Utilities.Select(cache, root, "txt_OpponentScore")?.GetComponent<Text>();

            _txtTip = Utilities.Select(cache, root, "txt_tip");
            if (_txtTip != null)
            {
                _txtTipText = _txtTip.GetComponent<Text>();
            }
            
            _playMatchLayer = Utilities.Select(cache, root, "PlayMatchLayer")?.GetComponent<RectTransform>();
            _characterMatchLayer = Utilities.Select(cache, root, "CharacterMatchLayer")?.GetComponent<RectTransform>();
            _spineVs = Utilities.Select(cache, root, "spine_Vs").GetComponent<SkeletonGraphic>();
            _spineVsStart = Utilities.Select(cache, root, "spine_VsStart").GetComponent<SkeletonGraphic>();
        }

        /// <summary>
        /// Module 6 brings up the vs graphic and both score panels and moves both loop-info objects
        /// to y 675; then every module, including 6, starts its movement.
        /// PrepareAndPlayLoopInfoAnimation undoes these changes.
        /// </summary>
        public void SetupShowCanvasMovements()
        {
            // Find character modules
            foreach (var module in _character.FindModules<CharacterMovement>())
                {
                    if (module.CharacterModuleID == 6)
                    {
                        // Needs a child named spine_Vs directly under module 6's transform.
                        module.transform.Find("spine_Vs").gameObject.SetActive(true);
                        if (_txtPlayerScore != null) _txtPlayerScore.transform.parent.gameObject.SetActive(true);
                        if (_txtOpponentScore != null) _txtOpponentScore.transform.parent.gameObject.SetActive(true);
                        
                        _loopInfo1p.transform.localPosition = new Vector3(0, 675, 0);
                        _loopInfo2p.transform.localPosition = new Vector3(0, 675, 0);
                    }
                    
                    module.DoMovement(null);
                }
        }

        /// <summary>
        /// Resets both lineups, but clears OnComplete listeners only on the match-ready lineup,
        /// which is where SetMatchEntranceAnimation attaches its impact listeners.
        /// </summary>
        public void ResetCharacterMovements()
        {
            foreach (var module in _character.FindModules<CharacterMovement>())
            {
                module.ResetModule();
            }

            foreach (var module in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                module.ResetModule();
                module.OnComplete.RemoveAllListeners();
            }
        }

        public void SetVsStartActive(bool active)
        {
            if (_spineVsStart != null)
            {
                _spineVsStart.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Initialize(true) rebuilds the skeleton, so "vs_start" plays from its first frame on
        /// track 0 without looping, even after an earlier run.
        /// </summary>
        public void PlayVsStartAnimation()
        {
            if (_spineVsStart != null)
            {
                _spineVsStart.gameObject.SetActive(true);
                _spineVsStart.Initialize(true);
                _spineVsStart.AnimationState.SetAnimation(0, "vs_start", false);
            }
        }

        /// <summary>
        /// Also stops the fade loop, which puts the tip's alpha back to 1 for the next time it is
        /// shown.
        /// </summary>
        public void HideTip()
        {
            if (_txtTip != null)
            {
                _txtTip.SetActive(false);
            }

            StopTxtTipFadeLoop();
        }

        public void DoOutMovementForCharacter(int moduleID)
        {
            foreach (var module in _character.FindModules<CharacterMovement>())
            {
                if (module.CharacterModuleID == moduleID)
                {
                    module.DoOutMovement(null);
                }
            }
        }

        public void DoOutMovementForMatchReady(int moduleID)
        {
            foreach (var module in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                if (module.CharacterModuleID == moduleID)
                {
                    module.DoOutMovement(null);
                }
            }
        }

        /// <summary>
        /// Starts every match-ready module except one, so the caller can hold back a single module
        /// and start it later.
        /// </summary>
        public void DoMovementForMatchReadyExcept(int excludeModuleID)
        {
            foreach (var module in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                if (module.CharacterModuleID != excludeModuleID)
                {
                    module.DoMovement(null);
                }
            }
        }

        /// <summary>
        /// Even IDs 0, 2, 4 and 6 drop from above (y 1053 or 1175) to the row at y 0 or 25, in
        /// columns x -320, 0 and 320, all over 0.33s with no delay. Odd IDs slide in from the right
        /// (x 1800 or 1060) to the same columns. Their delays and durations are paired so each
        /// finishes at 0.44s: 0.11+0.33 for IDs 1 and 3, 0.22+0.22 for 5, 0.33+0.11 for 7. Other
        /// IDs keep their earlier settings but are still reset and started.
        /// </summary>
        public void PlayerSetMatchOrderAnimation()
        {
            foreach (var module in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                    switch (module.CharacterModuleID)
                    {
                        case 0:
                            module.SetOriginalPoint(new Vector3(0, 1053, 0));
                            module.SetTargetPoint(new Vector3(0, 0, 0));
                            module.SetDuration(0.33f);   
                            module.SetDelayTime(0f);     
                            break;
                        case 2:
                            module.SetOriginalPoint(new Vector3(-320, 1175, 0));
                            module.SetTargetPoint(new Vector3(-320, 25, 0));
                            module.SetDuration(0.33f);   
                            module.SetDelayTime(0f);     
                            break;
                        case 4:
                            module.SetOriginalPoint(new Vector3(0, 1175, 0));
                            module.SetTargetPoint(new Vector3(0, 25, 0));
                            module.SetDuration(.33f);   
                            module.SetDelayTime(0f);
                            break;
                        case 6:
                            module.SetOriginalPoint(new Vector3(320, 1175, 0));
                            module.SetTargetPoint(new Vector3(320, 25, 0));
                            module.SetDuration(.33f);   
                            module.SetDelayTime(0f);
                            break;
                        
                        case 1:
                            module.SetOriginalPoint(new Vector3(1800, 0, 0));
                            module.SetTargetPoint(new Vector3(0, 0, 0));
                            module.SetDuration(.33f);   
                            module.SetDelayTime(.11f);
                            break;
                        case 3:
                            module.SetOriginalPoint(new Vector3(1060, 25, 0));
                            module.SetTargetPoint(new Vector3(-320, 25, 0));
                            module.SetDuration(0.33f);
                            module.SetDelayTime(.11f);
                            break;
                        case 5:
                            module.SetOriginalPoint(new Vector3(1060, 25, 0));
                            module.SetTargetPoint(new Vector3(0, 25, 0));
                            module.SetDuration(.22f);
                            module.SetDelayTime(.22f);
                            break;
                        case 7:
                            module.SetOriginalPoint(new Vector3(1060, 25, 0));
                            module.SetTargetPoint(new Vector3(320, 25, 0));
                            module.SetDuration(.11f);  
                            module.SetDelayTime(.33f);
                            break;
                    }

                    // Applies the new points after they are set; clearing listeners stops impacts
                    // attached by an earlier SetMatchEntranceAnimation from firing on this run.
                    module.ResetModule();
                    module.OnComplete.RemoveAllListeners();
            }
            
            // A second pass, so every module is configured and reset before any of them starts.
            foreach (var module in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                module.DoMovement(null);
            }
        }

        /// <summary>
        /// Only configures and resets; it starts no movement itself. Modules with no entry in
        /// ClubRaceGroupVsEntranceSpec keep their earlier points and listeners.
        /// </summary>
        public void SetMatchEntranceAnimation(SkeletonGraphic[] characterHitLightList, SkeletonGraphic[] playerHitLightList)
        {
            foreach (var module in _matchReadyCharacter.FindModules<CharacterMovement>())
            {
                if (ClubRaceGroupVsEntranceSpec.TryGet(module.CharacterModuleID, out var spec))
                {
                    module.SetOriginalPoint(spec.Origin);
                    module.SetTargetPoint(spec.Target);
                    module.SetDuration(spec.Duration);
                    module.SetDelayTime(spec.Delay);
                    module.OnComplete.RemoveAllListeners();

                    if (spec.HasImpact)
                    {
                        // Captures this module for the listener, which runs when its movement
                        // completes.
                        var arrived = module;
                        module.OnComplete.AddListener(_ => PlayEntranceImpact(arrived, spec, characterHitLightList, playerHitLightList));
                    }
                }

                module.ResetModule();
            }
        }

        /// <summary>
        /// Plays the spec's sound, an optional canvas shake and a punch of the module's scale to
        /// 1.3 and back to 1 (0.115s each, 0.23s in all). Once the punch is done it plays the
        /// spec's hit light.
        /// </summary>
        private void PlayEntranceImpact(CharacterMovement movement, ClubRaceGroupVsEntranceSpec spec, SkeletonGraphic[] characterHitLightList, SkeletonGraphic[] playerHitLightList)
        {
            if (!string.IsNullOrEmpty(spec.ImpactSfx))
            {
                // The event type is ButtonClick for every impact; only the spec's sound name
                // changes.
                SoundEvent.Trigger(SoundEventType.ButtonClick, SceneType.Main, SoundStateType.Tap, spec.ImpactSfx);
            }

            var sequence = CreateTrackedSequence();
            if (spec.Vibrate)
            {
                // Scaled by the safe-area scaler's current scale.
                _canvasVibration.DoVibrationScale(0.23f, 20f, _safeAreaScaler.GetScale());
            }
            // DOScale animates from the current scale, so a module that is not at scale 1 still
            // ends at exactly 1 after the second step.
            sequence.Append(movement.transform.DOScale(1.3f, 0.115f).SetEase(Ease.OutQuad));
            sequence.Append(movement.transform.DOScale(1f, 0.115f).SetEase(Ease.InQuad));

            // The spec chooses which of the two arrays the index refers to.
            SkeletonGraphic[] lights = spec.UseCharacterLights ? characterHitLightList : playerHitLightList;
            sequence.OnComplete(() => PlayHitLight(lights, spec.HitLightIndex, spec.HitLightAnim));
        }

        /// <summary>
        /// Returns early when the array is null, too short or holds null at that index; for
        /// example, index 3 in a length-3 array returns. Otherwise it shows the light, rebuilds it,
        /// plays the animation once on track 0 and hides the object when that entry completes.
        /// </summary>
        private void PlayHitLight(SkeletonGraphic[] hitLightList, int index, string animationName)
        {
            if (hitLightList == null || hitLightList.Length <= index || hitLightList[index] == null)
            {
                return;
            }

            hitLightList[index].gameObject.SetActive(true);
            hitLightList[index].Initialize(true);
            if (hitLightList[index].AnimationState != null)
            {
                hitLightList[index].AnimationState.SetAnimation(0, animationName, false).Complete += _ => hitLightList[index].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Sets only x back to 0 and keeps the current y.
        /// </summary>
        public void ResetMatchLayersPosition()
        {
            if (_playMatchLayer != null)
            {
                _playMatchLayer.anchoredPosition = new Vector2(0f, _playMatchLayer.anchoredPosition.y);
            }
            if (_characterMatchLayer != null)
            {
                _characterMatchLayer.anchoredPosition = new Vector2(0f, _characterMatchLayer.anchoredPosition.y);
            }
        }

        /// <summary>
        /// For module 6 it hides the vs graphic and score panels, shrinks both loop-info objects to
        /// zero and puts them at y -925. The sequence then scales 1p up over 0.115s and 2p over the
        /// next 0.115s. The sequence runs even when no module 6 is found, so the scale-up then
        /// starts from the objects' current scale.
        /// </summary>
        public void PrepareAndPlayLoopInfoAnimation()
        {
            foreach (var module in _character.FindModules<CharacterMovement>())
            {
                if (module.CharacterModuleID == 6)
                {
                    module.transform.Find("spine_Vs").gameObject.SetActive(false);
                    if (_txtPlayerScore != null) _txtPlayerScore.transform.parent.gameObject.SetActive(false);
                    if (_txtOpponentScore != null) _txtOpponentScore.transform.parent.gameObject.SetActive(false);
                    
                    _loopInfo1p.transform.localScale = Vector3.zero;
                    _loopInfo2p.transform.localScale = Vector3.zero;
                    
                    _loopInfo1p.transform.localPosition = new Vector3(0, -925, 0);
                    _loopInfo2p.transform.localPosition = new Vector3(0, -925, 0);
                }
            }
            
            // Tracked, so KillAllDOTweens can stop it halfway.
            var rightFade = CreateTrackedSequence();
            rightFade.Append(_loopInfo1p.transform.DOScale(1f, 0.115f).SetEase(Ease.OutQuad));
            rightFade.Append(_loopInfo2p.transform.DOScale(1f, 0.115f).SetEase(Ease.OutQuad)); 
        }

        /// <summary>
        /// Returns at once if the tip or its Text was not found.
        /// </summary>
        public void StartTxtTipFadeLoop()
        {
            if (_txtTipText == null || _txtTip == null)
            {
                return;
            }

            // Stops any running loop first, so only one fade tweener exists at a time.
            StopTxtTipFadeLoop();
            _txtTip.SetActive(true);
            _txtTipText.text = Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyTip);

            // Starts from full alpha so the first fade always runs from 1 to 0.
            var color = _txtTipText.color;
            color.a = 1f;
            _txtTipText.color = color;
            // Yoyo with -1 loops fades to 0 and back every 0.5s without end; SetUpdate(true) makes
            // it keep running while Time.timeScale is 0.
            _txtTipFadeTweener = _txtTipText.DOFade(0f, 0.5f).SetEase(Ease.Linear).SetLoops(-1, LoopType.Yoyo).SetUpdate(true);
            // The search includes inactive parents, and ?. skips registering when no
            // BaseUIController is found.
            _txtTipText.GetComponentInParent<BaseUIController>(true)?.RegisterManagedTween(_txtTipFadeTweener);
        }

        public void StopTxtTipFadeLoop()
        {
            if (_txtTipFadeTweener != null)
            {
                // Kill(false) stops the tween without jumping to its end value; alpha is then set
                // back to 1 by hand.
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
        
        /// <summary>
        /// Builds a sequence and records it in _sequences; the caller fills it, and DOTween starts
        /// it on its own.
        /// </summary>
        private Sequence CreateTrackedSequence()
        {
            Sequence sequence = DOTween.Sequence();
            _sequences.Add(sequence);
            return sequence;
        }

        /// <summary>
        /// Kills with complete=false everywhere, so objects stay where their tweens stopped. It
        /// first kills the tracked sequences, then any tween whose target is one of the cached
        /// transforms or layers or the root.
        /// </summary>
        public void KillAllDOTweens()
        {
            StopTxtTipFadeLoop();
            foreach (var seq in _sequences)
            {
                // Skips sequences that DOTween has already killed, such as finished ones.
                if (seq != null && seq.IsActive())
                {
                    seq.Kill(false);
                }
            }
            
            // The list is emptied, so later sequences start a new list.
            _sequences.Clear(); 
            
            if (_loopInfo1p != null) DOTween.Kill(_loopInfo1p.transform, false);
            if (_loopInfo2p != null) DOTween.Kill(_loopInfo2p.transform, false);
            
            if (_character != null) DOTween.Kill(_character.transform, false);
            if (_matchReadyCharacter != null) DOTween.Kill(_matchReadyCharacter.transform, false);
            
            if (_playMatchLayer != null) DOTween.Kill(_playMatchLayer, false);
            if (_characterMatchLayer != null) DOTween.Kill(_characterMatchLayer, false);
            
            DOTween.Kill(_root, false);
        }
    }
}
