/*
 * Drives the character skin screen by reacting to lobby character, lobby and back events. Each
 * event shows or hides views (the lobby Spine, the game preview, the full-body image and its close
 * button), moves or scales the lobby Spine, or loads a new skin. The current character ID, skin
 * and mode are held in fields, and SetCharacterSprite and the position helpers read them, so they
 * follow whatever the last event set. InitializeUI must run before any event arrives, because
 * every handler uses the references it caches. InitializeData then hides the canvas so the screen
 * starts cleared. Full-body sprites load through a callback tagged with a request counter, so only
 * the newest request is applied.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Spine.Unity;
using DG.Tweening;
using Utility.Event;
using Utility.Singleton;
using Utility.UI;
using Utility.Other;
namespace Utility {
    public class CanvasSkin : BaseUIController, IEventListener<LobbyCharacterEvent>, IEventBase, IEventListener<LobbyEvent>, IEventListener<BackEvent>
    {
        // UI path constants.
        private const string UI_CHAR_GAME_BG = "Img_CharacterGameBg";
        /// <summary>
        /// Names looked up with Utilities.Select in InitializeUI; UI_SPINE_LOBBY is looked up
        /// twice, once for its RectTransform and once for the animation actor on the same object.
        /// </summary>
        private const string UI_SPINE_LOBBY = "spine_Character_Lobby";
        private const string UI_SPINE_GAME = "spine_Character_Game";
        private const string UI_SKILL_BG_MASK = "img_skill_bg_mask";
        private const string UI_BACKGROUND_STUDENT = "img_Background_student";
        private const string UI_FULL_BODY = "img_FullBody";
        private const string UI_BTN_CLOSE_FULL_BODY = "btn_close_FullBody";

        // Level-up animation name.
        private const string ANIM_CHARACTER_LEVEL_UP = "character_level_up3_top";

        // Tween timing constants.
        private const float SKIN_SCALE_SPEED = 0.5f;
        /// <summary>
        /// Fade-in time in seconds for the student background when SkinMoveDefual arrives.
        /// </summary>
        private const float BG_FADE_DURATION = 0.5f;

        // Spine position and scale.
        private const float SCALE_SHRINK = 0.85f;
        private const float SCALE_TRIAL_START = 0.9f;                                // trial slide-in start
        /// <summary>
        /// Local position the lobby Spine jumps to on SkinMoveOut, set through a zero-duration
        /// tween.
        /// </summary>
        private const float MOVE_OUT_X = -1500f;
        private const float MOVE_OUT_Y = -450f;
        /// <summary>
        /// Added to every Y from GetDefaultPos and GetMiddlePos; for 100002 the default Y of -520
        /// becomes -520 + -1200 = -1720.
        /// </summary>
        private const float SPINE_OFFSCREEN_Y_OFFSET = -1200f;

        // Character ID constants.
        private const int CHAR_ID_001 = 100001;
        /// <summary>
        /// These IDs are matched against _characterID in GetDefaultPos and GetMiddlePos; any other
        /// ID falls to the default arm of each switch.
        /// </summary>
        private const int CHAR_ID_002 = 100002;
        private const int CHAR_ID_003 = 100003;
        private const int CHAR_ID_004 = 100004;
        private const int CHAR_ID_007 = 100007;
        private const int CHAR_ID_009 = 100009;
        private const int CHAR_ID_013 = 100013;

        /// <summary>
        /// _rectLobby is the lobby Spine that gets moved and scaled; showing or hiding _rectGame's
        /// object toggles the game preview.
        /// </summary>
        private RectTransform _rectLobby;
        private RectTransform _rectGame;
        private GameObject _imgSkillBgMask;

        private CharacterSkinAnimationActor _characterSkinAnimationActorLobby;
        private CharacterSkinAnimationActor _characterSkinAnimationActorGame;
        private Image _imgFullBody;
        private GameObject _btnCloseFullBody;
        private GameObject _imgBackgroundStudent;
        /// <summary>
        /// Set only by SetCharacterMode; SetCharacterSprite reads it to choose how the lobby skin
        /// is applied and whether the full-body view is hidden.
        /// </summary>
        private CharacterMode _status;
        /// <summary>
        /// A value of 0 means no character or skin; both are reset on GoTo and CloseCharacterInfo,
        /// while HideCanvas clears only the skin.
        /// </summary>
        private int _characterID = 0;
        private int _characterSkin = 0;

        [SerializeField] private SkeletonGraphic _characterLevelUp3TopSpine;
        [SerializeField] private Character _character;
        /// <summary>
        /// Incremented for every full-body sprite request; a callback applies its sprite only while
        /// its captured ID still equals this value.
        /// </summary>
        private int _currentFullBodyRequestId;

        public override void ShowCanvas()
        {
            base.ShowCanvas();
        }

        public override void HideCanvas()
        {
            // After the base hide, stops the lobby animation, clears the preview animation and
            // zeroes the skin, so the equality check in SetCharacterSkin lets the same skin load
            // again after reopening.
            base.HideCanvas();
            _characterSkinAnimationActorLobby.Stop();
            _characterSkinAnimationActorGame.SetGamePreviewAnimation(null, null);
            _characterSkin = 0;
        }

        public void OnEventTrigger(BackEvent events)
        {
            // Only CloseCharacterFullSkin is handled, and it takes the same path as the close
            // button.
            if (events.Type == BackEventType.CloseCharacterFullSkin)
            {
                DoCloseFullBody();
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.Close:
                    HideCanvas();
                    break;
                // Unlike Close, GoTo also forgets the character ID before hiding.
                case LobbyEventType.GoTo:
                    _characterID = 0;
                    _characterSkin = 0;
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            switch (events.Type)
            {
                // Character Skill Editor
                case LobbyCharacterEventType.SkinMoveDefual:
                    // Skill editor layout: shows and fades in the student background, puts the
                    // lobby Spine at its default spot shrunk to SCALE_SHRINK, shows the skill mask
                    // and resets every CharacterScale module.
                    CacheData.Inst.NowLobbyTarget = LobbyTarget.CharacterEditorSkill;
                    _imgBackgroundStudent.SetActive(true);
                    _imgBackgroundStudent.GetComponent<CanvasGroup>().DOFade(1, BG_FADE_DURATION).onComplete += () => { };
                    SetSpineMoveDefaultPos();
                    _imgSkillBgMask.SetActive(true);
                    // A zero-duration tween sets the scale at once rather than animating it.
                    _rectLobby.DOScale(new Vector3(SCALE_SHRINK, SCALE_SHRINK, SCALE_SHRINK), 0);
                    foreach (var m_CharacterScale in _character.FindModules<CharacterScale>())
                    {
                        m_CharacterScale.ResetModule();
                    }
                    break;
                // Character Skin Editor
                case LobbyCharacterEventType.SkinMoveMidder:
                    // Skin editor layout: hides the mask and background, moves the Spine to its
                    // middle spot at full scale, shows the preview and runs DoScale on each
                    // CharacterScale module.
                    CacheData.Inst.NowLobbyTarget = LobbyTarget.CharacterEditorSkin;
                    _imgSkillBgMask.SetActive(false);
                    _imgBackgroundStudent.SetActive(false);
                    // Alpha goes back to 0 so the next SkinMoveDefual fade starts from
                    // transparent.
                    _imgBackgroundStudent.GetComponent<CanvasGroup>().alpha = 0;
                    SetSpineDefaultPos();
                    // SetSpineDefaultPos first kills running tweens on _rectLobby and resets its
                    // scale; this move then overrides its position, and the next line overrides
                    // its scale with 1.
                    SetSpineMoveMiddlePos();
                    _rectLobby.DOScale(new Vector3(1, 1, 1), 0);
                    _rectGame.gameObject.SetActive(true);
                    foreach (var m_CharacterScale in _character.FindModules<CharacterScale>())
                    {
                        m_CharacterScale.DoScale(null);
                    }
                    break;
                case LobbyCharacterEventType.SkinMoveOut:
                    _rectLobby.DOLocalMove(new Vector3(MOVE_OUT_X, MOVE_OUT_Y, 0), 0);
                    break;
                case LobbyCharacterEventType.SetCharacterSkin:
                    // Only the skin ID is compared, so an event carrying the current skin changes
                    // nothing, not even the character ID.
                    if (_characterSkin == events.CharacterSkin) return;
                    _characterID = events.CharacterID;
                    _characterSkin = events.CharacterSkin;
                    // Uses the event's skeleton asset; the lookup reads _characterID and
                    // _characterSkin, so both must be set first.
                    SetCharacterSprite(events.SkeletonDataAsset);
                    SetSpineDefaultPos();
                    ShowCanvas();
                    break;
                case LobbyCharacterEventType.BackCharacterInfo:
                    _rectGame.gameObject.SetActive(false);
                    _imgFullBody.gameObject.SetActive(false);
                    _btnCloseFullBody.SetActive(false);
                    break;
                case LobbyCharacterEventType.CloseCharacterInfo:
                    _characterID = 0;
                    _characterSkin = 0;
                    HideCanvas();
                    break;
                case LobbyCharacterEventType.TrialSkin:
                    // Changes only the skin and keeps the current character, loading without a
                    // skeleton asset. It then restarts the preview pop-in: the scale jumps to
                    // SCALE_TRIAL_START and eases to 1 over SKIN_SCALE_SPEED seconds with OutBack
                    // overshoot. DOKill stops any earlier pop-in still running.
                    _characterSkin = events.CharacterSkin;
                    SetCharacterSprite();

                    _rectGame.DOKill();
                    _rectGame.localScale = new Vector3(SCALE_TRIAL_START, SCALE_TRIAL_START, SCALE_TRIAL_START);
                    _rectGame.DOScale(Vector3.one, SKIN_SCALE_SPEED).SetEase(Ease.OutBack);
                    _rectGame.gameObject.SetActive(true);
                    break;
                case LobbyCharacterEventType.SetCharacterMode:
                    // Hides every view first and then shows only those of the new mode: Game shows
                    // the preview and the lobby Spine, FullBody shows the image and its close
                    // button, and any other mode leaves all of them hidden.
                    CharacterSkinLobby(false);
                    _rectGame.gameObject.SetActive(false);
                    _imgFullBody.gameObject.SetActive(false);
                    _btnCloseFullBody.SetActive(false);
                    // Stored so that later SetCharacterSprite calls follow the new mode.
                    _status = events.CharacterMode;
                    switch (events.CharacterMode)
                    {
                        case CharacterMode.Game:
                            _rectGame.gameObject.SetActive(true);
                            CharacterSkinLobby(true);
                            break;
                        case CharacterMode.FullBody:
                            _imgFullBody.gameObject.SetActive(true);
                            _btnCloseFullBody.SetActive(true);
                            break;
                    }
                    break;
                case LobbyCharacterEventType.CharacterLevelUp:
                    // Activates the overlay and calls Initialize(true) before playing
                    // ANIM_CHARACTER_LEVEL_UP once on track 0; Initialize(false) runs when the
                    // animation completes.
                    _characterLevelUp3TopSpine.gameObject.SetActive(true);
                    _characterLevelUp3TopSpine.Initialize(true);
                    _characterLevelUp3TopSpine.AnimationState.SetAnimation(0, ANIM_CHARACTER_LEVEL_UP, false).Complete += v =>
                    {
                        _characterLevelUp3TopSpine.Initialize(false);
                    };
                    break;
                case LobbyCharacterEventType.ReloadCharacterList:
                    _characterSkinAnimationActorLobby.HavingCheck();
                    break;
                case LobbyCharacterEventType.PlaySkinPreviewAction:
                    // Forwards both animation names to the preview actor; HideCanvas sends nulls
                    // through the same call.
                    _characterSkinAnimationActorGame.SetGamePreviewAnimation(events.AnimationName, events.LoopAnimationName);
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Every reference is found by name relative to RootTransformCache and this transform,
            // and the later handlers rely on all of them.
            _rectGame = Utilities.Select(RootTransformCache, transform, UI_CHAR_GAME_BG).GetComponent<RectTransform>();
            _rectLobby = Utilities.Select(RootTransformCache, transform, UI_SPINE_LOBBY).GetComponent<RectTransform>();
            _imgSkillBgMask = Utilities.Select(RootTransformCache, transform, UI_SKILL_BG_MASK);

            _characterSkinAnimationActorLobby = Utilities.Select(RootTransformCache, transform, UI_SPINE_LOBBY).GetComponent<CharacterSkinAnimationActor>();
            // Each actor is initialized and has SetOpenHold(false) applied once here, before any
            // skin is set.
            _characterSkinAnimationActorLobby.Initialize();
            _characterSkinAnimationActorLobby.SetOpenHold(false);
            _characterSkinAnimationActorGame = Utilities.Select(RootTransformCache, transform, UI_SPINE_GAME).GetComponent<CharacterSkinAnimationActor>();
            _characterSkinAnimationActorGame.Initialize();
            _characterSkinAnimationActorGame.SetOpenHold(false);
            _imgBackgroundStudent = Utilities.Select(RootTransformCache, transform, UI_BACKGROUND_STUDENT);
            _imgFullBody = Utilities.Select(RootTransformCache, transform, UI_FULL_BODY).GetComponent<Image>();
            _btnCloseFullBody = Utilities.Select(RootTransformCache, transform, UI_BTN_CLOSE_FULL_BODY);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Adds a ClickEventWithSound component to the close button and routes its click to
            // DoCloseFullBody.
            Utilities.Select(RootTransformCache, transform, UI_BTN_CLOSE_FULL_BODY).AddComponent<ClickEventWithSound>().OnClickCall = DoCloseFullBody;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscribes to the same three event types that UnregisterEvent removes.
            EventMGR.Subscribe<LobbyCharacterEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden, with the animations stopped and the skin cleared.
            HideCanvas();
        }

        private void SetCharacterSprite(SkeletonDataAsset skeletonDataAsset = null)
        {
            // Returns early and leaves every view unchanged when no character item exists for
            // _characterID.
            var character = ResourceService.Inst.GetCharacterItem(_characterID);
            if (character == null)
            {
                return;
            }

            // Skin IDs are passed to the actors and the resource lookup as decimal strings.
            _characterSkinAnimationActorGame.SetCharacterGame(_characterID, $"{_characterSkin}");

            // Clears the old sprite while the new one loads. If two calls give IDs 1 and 2 and the
            // first one finishes last, its callback sees 2 != 1 and drops its sprite.
            _imgFullBody.sprite = null;
            var requestId = ++_currentFullBodyRequestId;
            ResourceService.Inst.GetSkinFullBodySprite($"{_characterSkin}", sprite =>
            {
                if (requestId == _currentFullBodyRequestId)
                {
                    _imgFullBody.sprite = sprite;
                }
            });

            // None and Lobby hide the full-body view, clear isLoopIdleFrist and pass true as the
            // final argument. Game and FullBody keep the views as they are and pass false. Any
            // other mode leaves the lobby actor untouched.
            switch (_status)
            {
                case CharacterMode.None:
                case CharacterMode.Lobby:
                    _imgFullBody.gameObject.SetActive(false);
                    _btnCloseFullBody.SetActive(false);
                    _characterSkinAnimationActorLobby.isLoopIdleFrist = false;
                    _characterSkinAnimationActorLobby.SetCharacterSkin(_characterID, $"{_characterSkin}", skeletonDataAsset, true, true);
                    break;
                case CharacterMode.Game:
                case CharacterMode.FullBody:
                    _characterSkinAnimationActorLobby.SetCharacterSkin(_characterID, $"{_characterSkin}", skeletonDataAsset, true, false);
                    break;
            }
        }

        private void CharacterSkinLobby(bool status)
        {
            // The lobby actor's GameObject is the same object as _rectLobby, since both are found
            // under UI_SPINE_LOBBY.
            _characterSkinAnimationActorLobby.gameObject.SetActive(status);
        }

        private void DoCloseFullBody()
        {
            // Only raises CloseFullBody; this class's own handler has no case for it, so no view
            // changes here.
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.CloseFullBody);
        }

        private Vector3 GetDefaultPos()
        {
            // Per-character local position before the off-screen offset; 100009 shares 100001's
            // (-190, -280), and unlisted IDs, including 0, get the same value.
            return _characterID switch
            {
                CHAR_ID_001 or CHAR_ID_009 => new Vector3(-190, -280, 0),
                CHAR_ID_002 => new Vector3(-95, -520, 0),
                CHAR_ID_003 => new Vector3(-190, -210, 0),
                CHAR_ID_004 => new Vector3(-190, -400, 0),
                CHAR_ID_007 => new Vector3(-190, -310, 0),
                CHAR_ID_013 => new Vector3(-140, -400, 0),
                _ => new Vector3(-190, -280, 0)
            };
        }

        private Vector3 GetMiddlePos()
        {
            // Middle spot used by the skin editor; unlisted IDs get (-20, -570).
            return _characterID switch
            {
                CHAR_ID_001 or CHAR_ID_003 or CHAR_ID_009 => new Vector3(-20, -570, 0),
                CHAR_ID_002 => new Vector3(-20, -970, 0),
                CHAR_ID_004 or CHAR_ID_007 => new Vector3(0, -770, 0),
                CHAR_ID_013 => new Vector3(-20, -680, 0),
                _ => new Vector3(-20, -570, 0)
            };
        }

        private void SetSpineDefaultPos()
        {
            var pos = GetDefaultPos();
            // Kills pending tweens so none can move the Spine after this instant placement; the
            // scale is also reset to SCALE_SHRINK.
            _rectLobby.DOKill();
            _rectLobby.localPosition = new Vector3(pos.x, pos.y + SPINE_OFFSCREEN_Y_OFFSET, 0);
            _rectLobby.localScale = new Vector3(SCALE_SHRINK, SCALE_SHRINK, SCALE_SHRINK);
        }

        private void SetSpineMoveDefaultPos()
        {
            var pos = GetDefaultPos();
            // Same target as SetSpineDefaultPos but set through a zero-duration tween, leaving the
            // scale and other running tweens alone.
            _rectLobby.DOLocalMove(new Vector3(pos.x, pos.y + SPINE_OFFSCREEN_Y_OFFSET, 0), 0);
        }

        private void SetSpineMoveMiddlePos()
        {
            // The middle Y also gets the off-screen offset; for 100002 that is -970 + -1200 =
            // -2170.
            var pos = GetMiddlePos();
            _rectLobby.DOLocalMove(new Vector3(pos.x, pos.y + SPINE_OFFSCREEN_Y_OFFSET, 0), 0);
        }
    }
}
