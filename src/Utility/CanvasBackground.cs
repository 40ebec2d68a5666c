/*
 * Drives the lobby backdrop and the full-body Spine character shown over it, reacting only to the
 * events it subscribes to in RegisterEvent. BackgroundEvent switches the character skin, swaps
 * between the score and rank background actors, or resets the character. LobbyEvent shows or hides
 * the canvas, LobbyCharacterEvent reloads the skin of the character on screen, and SoundEvent
 * forwards effect mute and volume to the character actor. Skins and background sprites load
 * asynchronously, so the current character ID and skin are written before each load and compared
 * again in its callback; results that arrive after a later switch are dropped.
 */
using System.Collections.Generic;
using Spine.Unity;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace Utility
{
    public class CanvasBackground : BaseUIController, IEventListener<BackgroundEvent>, IEventListener<LobbyEvent>, IEventListener<LobbyCharacterEvent>, IEventListener<SoundEvent>
    {
        const string ANIM_BACKGROUND = "animation";

        // Spine 全身骨架資源的 key 後綴
        const string SUFFIX_FULL_BODY = "_FullBody";

        // FullBody 預設角色位置與縮放
        const float DEFAULT_CHARACTER_Y_POSITION = 370f;
        const float DEFAULT_CHARACTER_SCALE = 0.98f;

        // 角色大廳背景 sprite（img_bg_Character）的快取 key：home_bg_{character_id % 1000:D3}；
        // 取不到圖時退回預設精靈。
        const string CHARACTER_BG_KEY_FORMAT = "home_bg_{0:D3}";
        const int CHARACTER_BG_ID_MODULO = 1000;

        // 1 = 排行榜背景
        const int BACKGROUND_ID_RANK = 1;

        // 角色位置設定
        readonly static Dictionary<int, Vector3> CharacterPositions = new Dictionary<int, Vector3>
        {
            { 100001, new Vector3(0, 392, 0) },
            { 100002, new Vector3(0, 323, 0) },
            { 100003, new Vector3(0, 350, 0) },
            { 100004, new Vector3(0, 280, 0) },  
            { 100005, new Vector3(0, 0, 0) },
            { 100006, new Vector3(0, 0, 0) },
            { 100007, new Vector3(0, 327, 0) },
            { 100008, new Vector3(0, 0, 0) },
            { 100009, new Vector3(0, 332, 0) },
            { 100010, new Vector3(0, 0, 0) },
            { 100011, new Vector3(0, 0, 0) },
            { 100012, new Vector3(0, 0, 0) },
            { 100013, new Vector3(0, 290, 0) },
            { 100014, new Vector3(0, 0, 0) },
            { 100015, new Vector3(0, 0, 0) },
            { 100016, new Vector3(0, 0, 0) }
        };

        /// <summary>
        /// Its CharacterMovement modules are started when the canvas shows and reset when it hides
        /// or on ResetBackground; every use is skipped when it is left unassigned.
        /// </summary>
        [FormerlySerializedAs("character")]
        [SerializeField] Character _character;

        /// <summary>
        /// Indexed directly by BackgroundEvent.BackgroundID in PlayBackgroundTop; an ID outside the
        /// list leaves the current top skeleton untouched.
        /// </summary>
        [FormerlySerializedAs("skeletonDataAsset_top")]
        [SerializeField] List<SkeletonDataAsset> _skeletonDataAssetsTop;

        GameObject _spineCharacter;
        CharacterSkinAnimationActor _characterSkinAnimationActor;
        CanvasGroup _characterCanvasGroup;
        /// <summary>
        /// Written by SetCharacterSkin before any load starts; async callbacks and
        /// LobbyCharacterEvent compare against it so they act only for the character currently
        /// shown.
        /// </summary>
        int _currentCharacterID = 0;
        string _currentCharacterSkin;

        SkeletonGraphic _spineBackgroundTop;
        Image _imgBgCharacter;
        /// <summary>
        /// The sprite img_bg_Character had at InitializeUI, used whenever a home_bg texture fails
        /// to load.
        /// </summary>
        Sprite _defaultBgCharacter;
        /// <summary>
        /// Optional child; it may be absent, so every use is null-checked.
        /// </summary>
        GameObject _imgBgRankBand;
        // 目前釘住的角色背景 texture 快取 key；切角色/銷毀時解除釘住。
        string _pinnedBgKey;
        /// <summary>
        /// Assigned in the inspector; ChangeBackground calls both without a null check, so both
        /// must be set.
        /// </summary>
        public LobbyBackgroundScoreActor _scoreBG;
        public LobbyBackgroundRankActor _rankBG;

        public void OnEventTrigger(LobbyEvent events)
        {
            // Only GoTo events matter: the Lobby target shows this canvas, and any other target
            // hides it, which also resets and stops the character.
            if(events.Type == LobbyEventType.GoTo)
            {
                if(events.LobbyTarget == LobbyTarget.Lobby)
                {
                    ShowCanvas();
                }
                else
                {
                    HideCanvas();
                }
            }
        }

        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            // Reloads only when the event names the character on screen; the event's skin is an
            // int and becomes a string inside LoadCharacterSkin.
            if (events.Type == LobbyCharacterEventType.ReloadCharacterList && _currentCharacterID == events.CharacterID)
            {
                LoadCharacterSkin(events.CharacterSkin, events.CharacterID);
            }
        }

        public void OnEventTrigger(BackgroundEvent events)
        {
            // Event types other than these three are ignored.
            switch (events.Type)
            {
                case BackgroundEventType.SetCharacterSkin:
                    SetCharacterSkin(events.CharacterID, events.CharacterSkin);
                    break;
                case BackgroundEventType.ChangeBackground:
                    // backgroundID is also used as an index into _skeletonDataAssetsTop, so the
                    // rank case needs at least two entries. Other IDs swap the top Spine back to
                    // their own entry.
                    if(events.BackgroundID == BACKGROUND_ID_RANK)
                    {
                        _scoreBG.StopAnimation();
                        _rankBG.PlayAnimation();
                        PlayBackgroundTop(events.BackgroundID);
                    }
                    else
                    {
                        _scoreBG.PlayAnimation();
                        _rankBG.StopAnimation();
                        PlayBackgroundTop(events.BackgroundID);
                    }

                    // The band is hidden in both branches, so switching to rank does not show it
                    // either; nothing in this class shows it again.
                    if (_imgBgRankBand != null)
                    {
                        _imgBgRankBand.SetActive(false);
                    }
                    break;
                case BackgroundEventType.ResetBackground:
                    // Same character teardown as HideCanvas, but the canvas stays visible.
                    ResetCharacter();
                    _characterSkinAnimationActor.Stop();
                    break;
            }
        }

        public void OnEventTrigger(SoundEvent events)
        {
            switch (events.StateType)
            {
                case SoundStateType.Effect:
                    // EffectState is inverted here: true means effects are on, so the actor is
                    // unmuted.
                    _characterSkinAnimationActor.SetEffectMute(!events.EffectState);
                    break;
                case SoundStateType.EffectVol:
                    _characterSkinAnimationActor.SetEffectVolume(events.EffectVolume);
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();

            // Without a Character the method stops here, so CheckSkin on the skin actor is skipped
            // as well.
            if (_character == null)
            {
                return;
            }

            foreach (CharacterMovement characterMovement in _character.FindModules<CharacterMovement>())
            {
                // DoMovement is called with null on every show; HideCanvas undoes it through
                // ResetCharacter.
                characterMovement.DoMovement(null);
            }

            _characterSkinAnimationActor.CheckSkin();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            ResetCharacter();
            _characterSkinAnimationActor.Stop();
        }

        protected override void OnDestroy()
        {
            // Releases the pinned background texture key before the base teardown; the key is
            // still null if no character was ever set.
            Singleton<TextureCacheData>.Inst.SetPinned(_pinnedBgKey, false);
            _pinnedBgKey = null;
            base.OnDestroy();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Each lookup is null-conditional, so a missing child leaves its field null and the
            // methods using it return early.
            _spineBackgroundTop = Utilities.Select(RootTransformCache, transform, "spineBackgroundTop")?.GetComponent<SkeletonGraphic>();
            _imgBgCharacter = Utilities.Select(RootTransformCache, transform, "img_bg_Character")?.GetComponent<Image>();
            if (_imgBgCharacter != null)
            {
                _defaultBgCharacter = _imgBgCharacter.sprite;
            }
            _imgBgRankBand = Utilities.Select(RootTransformCache, transform, "img_bg_RankBand");

            // Unlike the lookups above, spineCharacter is required: the next lines dereference it
            // directly to obtain its CanvasGroup and skin actor.
            _spineCharacter = GetCachedGameObject("spineCharacter");
            _characterCanvasGroup = _spineCharacter.GetOrAddComponent<CanvasGroup>();
            _characterSkinAnimationActor = _spineCharacter.GetOrAddComponent<CharacterSkinAnimationActor>();

            _characterSkinAnimationActor.Initialize();

            if (_character != null)
            {
                _character.Initialization();
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackgroundEvent>(this);
            EventMGR.Subscribe<LobbyCharacterEvent>(this);
            EventMGR.Subscribe<SoundEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackgroundEvent>(this);
            EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
            EventMGR.UnSubscribe<SoundEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // The character starts invisible; alpha goes to 1 only when a skin load completes for
            // the current character.
            if (_characterCanvasGroup != null)
            {
                _characterCanvasGroup.alpha = 0f;
            }
        }

        void PlayBackgroundTop(int backgroundID)
        {
            if (_spineBackgroundTop == null || _skeletonDataAssetsTop == null)
            {
                return;
            }

            // Example: with two assets, IDs 0 and 1 are played, while ID 2 or -1 is ignored and
            // the previous top skeleton keeps running.
            if (backgroundID < 0 || backgroundID >= _skeletonDataAssetsTop.Count)
            {
                return;
            }

            _spineBackgroundTop.skeletonDataAsset = _skeletonDataAssetsTop[backgroundID];
            // Initialize(true) rebuilds the skeleton from the newly assigned asset before track 0
            // is set to loop.
            _spineBackgroundTop.Initialize(true);
            _spineBackgroundTop.AnimationState.SetAnimation(0, ANIM_BACKGROUND, true);
        }

        void SetCharacterSkin(int characterID, string characterSkin)
        {
            // State is set first so that the callbacks below can tell whether a newer call has
            // replaced this one.
            _currentCharacterID = characterID;
            _currentCharacterSkin = characterSkin;

            // 切角色時同步換大廳背景 img_bg_Character。
            ApplyCharacterBackground(characterID);

            // The Spine key is built from the parsed integer, e.g. skin "42" loads 42_FullBody. A
            // non-numeric skin still changes the background but leaves the character spine as it
            // was.
            if (!int.TryParse(characterSkin, out int skinID))
            {
                return;
            }

            Singleton<SpineCacheData>.Inst.LoadData($"{skinID}{SUFFIX_FULL_BODY}", (SkeletonDataAsset characterFullBody) =>
            {
                if (_spineCharacter == null || _characterSkinAnimationActor == null)
                {
                    return;
                }

                // 載入期間已切到別的角色或 skin 則略過。
                if (_currentCharacterID != characterID || _currentCharacterSkin != characterSkin)
                {
                    return;
                }

                // Activates and reveals the character before applying the skin, then places it
                // using the per-character position table and the fixed scale.
                _spineCharacter.SetActive(true);
                _characterCanvasGroup.alpha = 1f;
                _characterSkinAnimationActor.SetCharacterSkin(characterID, characterSkin, characterFullBody, true, true);

                RectTransform rectTransform = _characterSkinAnimationActor.GetComponent<RectTransform>();
                if (rectTransform != null)
                {
                    rectTransform.anchoredPosition = GetCharacterPosition(characterID);
                    rectTransform.localScale = GetCharacterScale(characterID);
                }
            }, true);
        }

        /// <summary>
        /// Parameter order is skin then ID, the reverse of SetCharacterSkin. Only the skin field is
        /// updated, since the ID already matched in OnEventTrigger. Position and scale are left as
        /// the last SetCharacterSkin load set them.
        /// </summary>
        void LoadCharacterSkin(int characterSkin, int characterID)
        {
            string skin = characterSkin.ToString();
            _currentCharacterSkin = skin;

            Singleton<SpineCacheData>.Inst.LoadData($"{characterSkin}{SUFFIX_FULL_BODY}", (SkeletonDataAsset skeleton) =>
            {
                if (_characterCanvasGroup == null || _spineCharacter == null || _characterSkinAnimationActor == null)
                {
                    return;
                }

                if (_currentCharacterID != characterID || _currentCharacterSkin != skin)
                {
                    return;
                }

                _characterCanvasGroup.alpha = 1f;
                _spineCharacter.SetActive(true);
                _characterSkinAnimationActor.SetCharacterSkin(characterID, skin, skeleton, true, true);
            }, true);
        }

        // 大廳背景 sprite（img_bg_Character）：home_bg_{characterID % 1000:D3}；目標背景圖釘在快取中。
        void ApplyCharacterBackground(int characterID)
        {
            if (_imgBgCharacter == null)
            {
                return;
            }

            // Example: character 100007 gives 100007 % 1000 = 7 and the key home_bg_007; 200007
            // yields the same key.
            string bgKey = string.Format(CHARACTER_BG_KEY_FORMAT, characterID % CHARACTER_BG_ID_MODULO);

            // The pin moves only when the key changes: the old key is unpinned and the new one
            // pinned. Reselecting a character, or picking another ID with the same last three
            // digits, keeps the pin unchanged.
            if (_pinnedBgKey != bgKey)
            {
                Singleton<TextureCacheData>.Inst.SetPinned(_pinnedBgKey, false);
                Singleton<TextureCacheData>.Inst.SetPinned(bgKey, true);
                _pinnedBgKey = bgKey;
            }

            // 載入完成時若已切到別的角色則不套用；取不到圖時退回預設精靈。
            Singleton<TextureCacheData>.Inst.LoadData(
                bgKey,
                (Sprite sprite) =>
                {
                    // Only the character ID is compared, not the skin, so a skin change on the
                    // same character still applies the sprite.
                    if (_imgBgCharacter == null || _currentCharacterID != characterID)
                    {
                        return;
                    }
                    _imgBgCharacter.sprite = sprite != null ? sprite : _defaultBgCharacter;
                },
                false);
        }

        void ResetCharacter()
        {
            if (_character == null)
            {
                return;
            }

            foreach (CharacterMovement characterMovement in _character.FindModules<CharacterMovement>())
            {
                characterMovement.ResetModule();
            }
        }

        Vector3 GetCharacterPosition(int characterID)
        {
            if (!CharacterPositions.TryGetValue(characterID, out Vector3 position))
            {
                // IDs missing from CharacterPositions fall back to (0, 370, 0), while listed IDs
                // are used as stored: 100004 gives (0, 280, 0) and 100005 gives the zero vector
                // rather than the default.
                return new Vector3(0, DEFAULT_CHARACTER_Y_POSITION, 0);
            }

            return position;
        }

        Vector3 GetCharacterScale(int characterID)
        {
            // Returns the same uniform 0.98 scale for every character; characterID is not read.
            return new Vector3(DEFAULT_CHARACTER_SCALE, DEFAULT_CHARACTER_SCALE, DEFAULT_CHARACTER_SCALE);
        }
    }
}
