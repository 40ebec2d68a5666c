/*
 * Plays the reveal sequence for newly obtained characters. A GetCharacterEvent fills a queue of
 * character IDs. For each ID, SetCharacter loads the full-body Spine skeleton and the voice clip,
 * then runs a timed chain: PlayStartAnimation, then PlayCharacterStep1, then PlayCharacterStep2,
 * after which a tap-to-close background is shown. Closing that background leads to FinishStep2,
 * which either starts the next queued ID or hides the canvas, fires a Finish event and picks the
 * lobby music. HideCanvas runs Reset, which clears the queue and switches the lobby back if
 * ShowCanvas had moved it to the GetCharacter target.
 */
#region

using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

#endregion

namespace Utility
{
    public class CanvasGetCharacter : BaseUIController, IEventListener<GetCharacterEvent>
    {
        /// <summary>
        /// This ID is the only entry in _specialList, and it gets ScaleCharacterSpecial (1.3) for
        /// character B instead of the normal 1.5.
        /// </summary>
        private const int SpecialCharacterID = 100002;
        private const string AnimStart = "animation";
        private const string AnimBGBottom = "animation_bottom";
        private const string AnimCharacterClick = "click1";
        private const string AnimCharacterIdle = "idle1";
        private const string AnimSplitTop = "animation_top";
        private const string CvKeyPrefix = "cv_";
        private const string FullBodySuffix = "_FullBody";
        private const string BackgroundCloseNodeName = "FullScreenScaler";
        /// <summary>
        /// The timeline from skeleton load to a closable screen is 2000 ms before step 1, then 200
        /// + 1400 + 100 ms inside step 1, then 3000 ms in step 2, which is about 6700 ms in total.
        /// </summary>
        private const int DelayStartMs = 2000;
        private const int DelayStep1InitMs = 200;
        private const int DelayStep1EndMs = 1400;
        private const int DelayStep1FinalMs = 100;
        private const int DelayStep2EndMs = 3000;
        private const int TutorialQuitCoverDelayMs = 350;
        private const float AnimMoveDuration = 2f;
        private const float FrameMoveDuration = 0.8f;

        /// <summary>
        /// Local positions for the tweens. Character A slides from x -200 to x 200 over 2 s. The
        /// frame slides from x -525 to x -110 over 0.8 s. Reset and ResetCharacterGroup snap both
        /// back to their Init values.
        /// </summary>
        private static readonly Vector3 PosCharacterAInit = new Vector3(-200, -840, 0);
        private static readonly Vector3 PosCharacterATarget = new Vector3(200, -840, 0);
        private static readonly Vector3 PosCharacterBInit = new Vector3(-210, -2050, 0);
        private static readonly Vector3 PosFrameInit = new Vector3(-525, -530, 0);
        private static readonly Vector3 PosFrameTarget = new Vector3(-110, -530, 0);
        private static readonly Vector3 ScaleCharacterNormal = new Vector3(1.5f, 1.5f, 1.5f);
        private static readonly Vector3 ScaleCharacterSpecial = new Vector3(1.3f, 1.3f, 1.3f);

        private RectTransform _rectCharacterA;
        private RectTransform _rectCharacterB;
        private RectTransform _rectFrame;
        private RectTransform _rectNameBG;
        private SkeletonGraphic _spineCharacterA;
        private SkeletonGraphic _spineCharacterB;
        private SkeletonGraphic _spineBG;
        private SkeletonGraphic _spineSplit;
        private SkeletonGraphic _spineStart;

        private CanvasGroup _canvasGroupCharacter;
        private CanvasGroup _canvasGroupMaskB;
        private CanvasGroup _canvasGroupFrame;

        private Text _txtName;
        private Text _txtTip;
        private Text _txtCV;
        private RectTransform _rectTip;
        private RectTransform _rectCV;
        private bool _isTutorial;
        private readonly List<int> _specialList = new List<int> { SpecialCharacterID };
        /// <summary>
        /// This is replaced asynchronously by LoadCharacterVoice. Step 1 plays whatever it holds at
        /// that moment, and StopCharacterCv stops sounds by its ID.
        /// </summary>
        private ClipInfo _clipInfo = new ClipInfo();
        /// <summary>
        /// This is the queue of IDs to reveal. _currentIndex is the index of the next ID, because
        /// SetCharacter increments it before the current reveal starts.
        /// </summary>
        private List<int> _characterIDs = new List<int>();
        private int _currentIndex;
        /// <summary>
        /// This records the lobby target seen by ShowCanvas. When it is Lobby, Reset sends the
        /// lobby back to Lobby. It is cleared to None on every Reset.
        /// </summary>
        private LobbyTarget _lobbyTarget;
        private BackgroundCloseActor _backgroundCloseActor;
        private GameObject _objBackgroundClose;

        /// <summary>
        /// If a reveal is already in progress (the queue is not empty), a single new ID is only
        /// appended and is shown later by FinishStep2. Otherwise a fresh queue is started.
        /// _isTutorial is taken only from the event that starts the queue.
        /// </summary>
        public void OnEventTrigger(GetCharacterEvent events)
        {
            switch (events.Type)
            {
                case GetCharacterEventType.GetCharacter:
                    NewCharacterTool.Inst.UpdateData(events.CharacterID, "NewCharacter");
                    ClientSend.Inst.StoreNewbieGiftList();
                    CacheData.Inst.PendingGetCharacterGiftId = events.CharacterID;
                    if (_characterIDs.Count > 0)
                    {
                        _characterIDs.Add(events.CharacterID);
                    }
                    else
                    {
                        _characterIDs = new List<int>
                        {
                            events.CharacterID
                        };
                        _currentIndex = 0;
                        _isTutorial = events.IsTutorial;
                        SetCharacter(events.CharacterID);
                    }

                    break;

                case GetCharacterEventType.GetCharacterList:
                    // The last ID becomes the pending gift, so the list must be non-empty. This
                    // case replaces any queue in progress and restarts from index 0. It does not
                    // change _isTutorial.
                    CacheData.Inst.PendingGetCharacterGiftId = events.CharacterIDs[events.CharacterIDs.Count - 1];
                    _characterIDs = new List<int>(events.CharacterIDs);
                    _currentIndex = 0;
                    SetCharacter(_characterIDs[_currentIndex]);
                    foreach (var characterID in _characterIDs)
                    {
                        NewCharacterTool.Inst.UpdateData(characterID, "NewCharacter");
                    }

                    ClientSend.Inst.StoreNewbieGiftList();
                    break;
            }
        }

        /// <summary>
        /// SetCharacter calls this once per queued character. Only the first call, made while still
        /// in the lobby with target Lobby, switches the lobby to GetCharacter and records
        /// _lobbyTarget. Later calls see the GetCharacter position and leave _lobbyTarget as it
        /// was.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();

            if (CacheData.Inst.GetNowPosition() == NowPosition.Lobby)
            {
                _lobbyTarget = CacheData.Inst.NowLobbyTarget;
                if (_lobbyTarget == LobbyTarget.Lobby)
                {
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.GetCharacter);
                    CacheData.Inst.SetNowPosition(NowPosition.GetCharacter);
                }
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            Reset();
        }

        /// <summary>
        /// Components are cached by node name. The close actor is added if it is missing, wired to
        /// OnBackgroundClose and kept inactive until step 2 finishes.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _rectCharacterA = Utilities.Select(RootTransformCache, transform, "spine_Character_A").GetComponent<RectTransform>();
            _rectCharacterB = Utilities.Select(RootTransformCache, transform, "spine_Character_B").GetComponent<RectTransform>();
            _rectFrame = Utilities.Select(RootTransformCache, transform, "Frame").GetComponent<RectTransform>();
            _spineCharacterA = Utilities.Select(RootTransformCache, transform, "spine_Character_A").GetComponent<SkeletonGraphic>();
            _spineCharacterB = Utilities.Select(RootTransformCache, transform, "spine_Character_B").GetComponent<SkeletonGraphic>();
            _spineBG = Utilities.Select(RootTransformCache, transform, "spine_BG").GetComponent<SkeletonGraphic>();
            _spineSplit = Utilities.Select(RootTransformCache, transform, "spine_Split").GetComponent<SkeletonGraphic>();
            _spineStart = Utilities.Select(RootTransformCache, transform, "spine_Start").GetComponent<SkeletonGraphic>();
            _canvasGroupCharacter = Utilities.Select(RootTransformCache, transform, "Character").GetComponent<CanvasGroup>();
            _canvasGroupMaskB = Utilities.Select(RootTransformCache, transform, "MaskB").GetComponent<CanvasGroup>();
            _canvasGroupFrame = Utilities.Select(RootTransformCache, transform, "Frame").GetComponent<CanvasGroup>();
            _txtName = Utilities.Select(RootTransformCache, transform, "txt_Name").GetComponent<Text>();
            _rectNameBG = Utilities.Select(RootTransformCache, transform, "img_name_bg").GetComponent<RectTransform>();
            _txtTip = Utilities.Select(RootTransformCache, transform, "txt_tip").GetComponent<Text>();
            _txtCV = Utilities.Select(RootTransformCache, transform, "txt_CV").GetComponent<Text>();
            _rectTip = Utilities.Select(RootTransformCache, transform, "txt_tip").GetComponent<RectTransform>();
            _rectCV = Utilities.Select(RootTransformCache, transform, "txt_CV").GetComponent<RectTransform>();
            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, BackgroundCloseNodeName).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnBackgroundClose;
            _objBackgroundClose = _backgroundCloseActor.gameObject;
            _objBackgroundClose.SetActive(false);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GetCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GetCharacterEvent>(this);
        }

        /// <summary>
        /// The canvas starts hidden, so Reset runs once here with the default queue and lobby
        /// target.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        /// <summary>
        /// This does a full teardown on hide. It kills tweens before snapping positions, so that a
        /// DOLocalMove still running cannot move the objects again afterwards.
        /// </summary>
        private void Reset()
        {
            HideBackgroundClose();
            StopCharacterCv();
            _characterIDs = new List<int>();
            _isTutorial = false;
            _canvasGroupCharacter.alpha = 0;
            _canvasGroupMaskB.alpha = 0;
            _canvasGroupFrame.alpha = 0;
            _spineStart.gameObject.SetActive(true);
            _spineCharacterA.gameObject.SetActive(false);
            _spineSplit.gameObject.SetActive(false);
            _rectCharacterA.DOKill();
            _rectCharacterA.localPosition = PosCharacterAInit;
            _rectFrame.DOKill();
            _rectFrame.localPosition = PosFrameInit;
            _canvasGroupFrame.DOKill();
            if (_lobbyTarget == LobbyTarget.Lobby)
            {
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
                // The position is restored only if it is still GetCharacter, so any position set
                // by another screen in the meantime is kept.
                if (CacheData.Inst.GetNowPosition() == NowPosition.GetCharacter)
                {
                    CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                }
            }

            _lobbyTarget = LobbyTarget.None;
        }

        /// <summary>
        /// This is the lighter reset used between queued characters. Alphas and positions are reset
        /// later by ResetCharacterGroup inside PlayStartAnimation.
        /// </summary>
        private void ResetCharacter()
        {
            _spineStart.gameObject.SetActive(true);
            _spineCharacterA.gameObject.SetActive(false);
            _spineSplit.gameObject.SetActive(false);
            _canvasGroupFrame.DOKill();
        }

        private void ResetCharacterGroup()
        {
            _canvasGroupCharacter.alpha = 0;
            _canvasGroupMaskB.alpha = 0;
            _canvasGroupFrame.alpha = 0;
            _rectCharacterA.DOKill();
            _rectCharacterA.localPosition = PosCharacterAInit;
            _rectFrame.DOKill();
            _rectFrame.localPosition = PosFrameInit;
        }

        /// <summary>
        /// The index is incremented first. For example, with queue [a, b]: the start sets the index
        /// to 0, and SetCharacter(a) makes it 1. FinishStep2 then sees 1 &lt; 2 and shows b, which
        /// makes it 2. The next FinishStep2 sees 2 &lt; 2 as false and finishes.
        /// </summary>
        private void SetCharacter(int characterID)
        {
            _currentIndex++;
            SoundEvent.Trigger(SoundEventType.PlayBgm, SceneType.NewCharacter);
            var characterClass = CharacterTable.Inst.FindDataByID(characterID);

            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectCV);

            // The voice load starts before the skeleton load and is not awaited.
            LoadCharacterVoice(characterID, LocalizationMGR.Inst.CurrentVoiceSuffix);

            if (characterClass != null)
            {
                // Only the first skin is used. Both Spine objects share the asset named skin +
                // "_FullBody", and the canvas is shown only once that asset has loaded.
                var skin0 = characterClass.CHARACTERS_SKINS[0];
                SpineCacheData.Inst.LoadData($"{skin0}{FullBodySuffix}", skeletonDataAsset =>
                {
                    _spineCharacterA.skeletonDataAsset = skeletonDataAsset;
                    _spineCharacterB.skeletonDataAsset = skeletonDataAsset;
                    _spineCharacterA.Initialize(true);
                    _spineCharacterB.Initialize(true);
                    ShowCanvas();
                    PlayStartAnimation(characterID).Forget();
                }, true);
            }
            else
            {
                // An ID with no table entry is skipped. FinishStep2 moves to the next queued ID,
                // or ends the sequence.
                FinishStep2();
            }
        }

        /// <summary>
        /// The key is "cv_" + ID + suffix, so ID 100002 gives "cv_100002" followed by the suffix.
        /// If no clip is found, the load is retried once with "_JP". If that also fails, _clipInfo
        /// is stored with a null Clip, and StopCharacterCv then does nothing.
        /// </summary>
        private void LoadCharacterVoice(int characterID, string voiceSuffix)
        {
            var cvKey = $"{CvKeyPrefix}{characterID}{voiceSuffix}";
            AudioCacheData.Inst.LoadData(cvKey, audioClip =>
            {
                if (audioClip == null && voiceSuffix != "_JP")
                {
                    LoadCharacterVoice(characterID, "_JP");
                    return;
                }

                _clipInfo = new ClipInfo
                {
                    ID = characterID,
                    Name = cvKey,
                    Clip = audioClip
                };
            });
        }

        /// <summary>
        /// Each step takes a token tied to this object's lifetime, so destroying the canvas cancels
        /// the pending delays and the chain stops.
        /// </summary>
        private async UniTask PlayStartAnimation(int characterID)
        {
            var token = this.GetCancellationTokenOnDestroy();

            _spineStart.AnimationState.ClearTrack(0);
            // The start animation deactivates its own object when it completes. ResetCharacter and
            // Reset turn it back on for the next reveal.
            _spineStart.AnimationState.SetAnimation(0, AnimStart, false).Complete += v => { _spineStart.gameObject.SetActive(false); };

            ResetCharacterGroup();

            var characterClass = CharacterTable.Inst.FindDataByID(characterID);

            // Element 1 of the CV description array is localized into the tip text, and the CV
            // text is cleared.
            if (characterClass.GET_CHARACTER_CV_DESCRIPTION != null)
            {
                _txtCV.text = "";
                _txtTip.text = LocalizationMGR.Inst.GetLocalizedString($"{characterClass.GET_CHARACTER_CV_DESCRIPTION[1]}");
            }

            _txtName.text = LocalizationMGR.Inst.GetLocalizedString($"{characterClass.CHARACTERS_NAME_ID}");
            // The layout is rebuilt right after the name changes, so the name background resizes
            // to fit the new text in this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectNameBG);
            _rectCharacterB.localPosition = PosCharacterBInit;
            _rectCharacterB.localScale = _specialList.Contains(characterID) ? ScaleCharacterSpecial : ScaleCharacterNormal;

            // After 2000 ms the chain continues with step 1 and is not awaited.
            await UniTask.Delay(DelayStartMs, cancellationToken: token);
            PlayCharacterStep1().Forget();
        }

        private async UniTask PlayCharacterStep1()
        {
            var token = this.GetCancellationTokenOnDestroy();

            _canvasGroupCharacter.alpha = 1;
            _spineBG.AnimationState.ClearTrack(0);
            _spineBG.AnimationState.SetAnimation(0, AnimBGBottom, false);
            _spineCharacterA.gameObject.SetActive(true);
            // Character A plays the click animation once and then loops idle.
            _spineCharacterA.AnimationState.SetAnimation(0, AnimCharacterClick, false).Complete += v =>
            {
                _spineCharacterA.AnimationState.SetAnimation(0, AnimCharacterIdle, true);
            };

            _spineSplit.gameObject.SetActive(true);
            _spineSplit.AnimationState.ClearTrack(0);
            _spineSplit.AnimationState.SetAnimation(0, AnimSplitTop, false).Complete += v => { _spineSplit.gameObject.SetActive(false); };

            // The voice plays through the sound event with the current _clipInfo, which may not be
            // loaded yet.
            SoundEvent.Trigger(SoundEventType.PlaySfx, SceneType.GetCharacter, clipInfo: _clipInfo);

            await UniTask.Delay(DelayStep1InitMs, cancellationToken: token);
            // The 2 s slide starts at 200 ms, but A is hidden at 1600 ms. So only about 1400 ms of
            // the move is visible, and the rest runs while A is hidden.
            _rectCharacterA.DOLocalMove(PosCharacterATarget, AnimMoveDuration).SetEase(Ease.OutCubic);

            await UniTask.Delay(DelayStep1EndMs, cancellationToken: token);
            _spineCharacterA.gameObject.SetActive(false);
            await UniTask.Delay(DelayStep1FinalMs, cancellationToken: token);
            PlayCharacterStep2().Forget();
        }

        private async UniTask PlayCharacterStep2()
        {
            var token = this.GetCancellationTokenOnDestroy();

            // Existing frame tweens are killed first, so a rerun cannot stack a second move or
            // fade.
            _rectFrame.DOKill();
            _canvasGroupFrame.DOKill();
            _canvasGroupMaskB.alpha = 1;
            _spineCharacterB.AnimationState.SetAnimation(0, AnimCharacterIdle, true);

            var seq = DOTween.Sequence();
            seq.Append(_rectFrame.DOLocalMove(PosFrameTarget, FrameMoveDuration).SetEase(Ease.OutCubic));
            // Join runs the fade alongside the move, so the frame slides and fades in together
            // over 0.8 s.
            seq.Join(_canvasGroupFrame.DOFade(1, FrameMoveDuration));

            await UniTask.Delay(DelayStep2EndMs, cancellationToken: token);
            // The close background becomes available only after 3000 ms, so taps before then do
            // not advance the reveal.
            ShowBackgroundClose();
        }

        /// <summary>
        /// The voice is stopped on close. A tutorial queue takes the delayed quit path before
        /// finishing. Otherwise the reveal advances right away.
        /// </summary>
        private void OnBackgroundClose()
        {
            HideBackgroundClose();
            StopCharacterCv();
            if (_isTutorial)
            {
                PlayTutorialQuit().Forget();
                return;
            }

            FinishStep2();
        }

        /// <summary>
        /// The tutorial exit waits 1000 ms, quits the room, signals the tutorial finish, and waits
        /// another 350 ms before FinishStep2 hides or advances the canvas.
        /// </summary>
        private async UniTask PlayTutorialQuit()
        {
            var token = this.GetCancellationTokenOnDestroy();
            await UniTask.Delay(1000, cancellationToken: token);

            GameEvent.Trigger(GameEventType.QuitRoom);
            TutorialPart2Event.Trigger(TutorialPart2Type.TutorialFinish);

            await UniTask.Delay(TutorialQuitCoverDelayMs, cancellationToken: token);

            FinishStep2();
        }

        private void StopCharacterCv()
        {
            if (_clipInfo == null || _clipInfo.Clip == null) return;
            SoundMGR.Inst.StopSoundsByID(_clipInfo.ID);
        }

        private void ShowBackgroundClose()
        {
            // The null checks make these safe to call before InitializeUI has cached the close
            // object.
            if (_objBackgroundClose == null) return;
            _objBackgroundClose.SetActive(true);
            _backgroundCloseActor.OpenBackgroundClose();
        }

        private void HideBackgroundClose()
        {
            if (_objBackgroundClose == null) return;
            _backgroundCloseActor.StopFlash();
            _objBackgroundClose.SetActive(false);
        }

        private void FinishStep2()
        {
            if (_currentIndex < _characterIDs.Count)
            {
                ResetCharacter();
                SetCharacter(_characterIDs[_currentIndex]);
            }
            else
            {
                // HideCanvas runs Reset first, so the queue is already empty when the Finish event
                // fires.
                HideCanvas();
                GetCharacterEvent.Trigger(GetCharacterEventType.Finish);
                var state = CacheData.Inst.NowState;
                if (state == BaseService.BaseServiceState.Lobby)
                {
                    // Gacha music wins when the lobby target is Gacha. Otherwise the card game
                    // type picks Lobby or BasicFakeLobby music, and any other type leaves the
                    // music unchanged.
                    if (CacheData.Inst.NowLobbyTarget == LobbyTarget.Gacha)
                    {
                        SoundEvent.Trigger(SoundEventType.PlayBgm, SceneType.Gacha);
                    }
                    else
                    {
                        switch (CacheData.Inst.GetCardGameType())
                        {
                            case CardGameType.None:
                                SoundEvent.Trigger(SoundEventType.PlayBgm, SceneType.Lobby);
                                break;

                            case CardGameType.Normal:
                            case CardGameType.Board:
                                SoundEvent.Trigger(SoundEventType.PlayBgm, SceneType.BasicFakeLobby);
                                break;
                        }
                    }
                }
            }
        }
    }
}
