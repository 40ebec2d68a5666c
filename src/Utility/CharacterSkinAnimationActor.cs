/*
 * Drives a Spine SkeletonGraphic character in two modes: a lobby or list mode that handles taps
 * and holds, and an in-game mode that can play preview animations. Skeleton data is either passed
 * in or loaded asynchronously from SpineCacheData. Each load bumps a request counter, so only the
 * newest callback applies its result. Initialize must run first because it fetches the
 * SkeletonGraphic that every other method uses. Once data is assigned, Complete callbacks chain
 * animations repeatedly, and in game mode offsets taken from game_idle are applied on each local
 * update so placement bones stay where game_idle puts them.
 */
using Spine.Unity;
using Utility.Localization;
using Spine;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.UI;
using Utility.Singleton;
using Newtonsoft.Json;
using Animation = Spine.Animation;

namespace Utility
{
    public class CharacterSkinAnimationActor : MonoBehaviour
    {
        [SerializeField] private CharacterIsHoldActorButton _buttonCharacterIsHold;
        [SerializeField] private GameObject _btnLobbySpineCharacter;
        [SerializeField] private Material _materialDefault;
        [SerializeField] private Material _materialGray;
        private SkeletonGraphic _spineCharacter = null;
        private bool _isClick = false;
        private int _characterID;
        private string _characterSkin = "";
        private bool _openHold = false;
        private int _idleIndex = 0;
        /// <summary>
        /// Incremented by CheckSkin and SetCharacterGame before each load; a callback whose
        /// captured id no longer matches is stale and returns without touching the skeleton.
        /// </summary>
        private int _loadRequestId = 0;
        private string _previewAnimation;
        private string _previewLoopAnimation;
        /// <summary>
        /// Per-animation bone corrections built by BuildPreviewPlacementHolds and read by
        /// ApplyPreviewPlacement for whichever animation is current on track 0; cleared on every
        /// rebuild.
        /// </summary>
        private readonly Dictionary<Animation, List<PlacementAdjust>> _previewPlacementHolds = new Dictionary<Animation, List<PlacementAdjust>>();
        /// <summary>
        /// Scratch set reused across calls to avoid allocation; within one AddPlacementHolds call
        /// it records bone indices that already have a hold, so neither the idle pass nor the
        /// sibling pass adjusts the same bone twice.
        /// </summary>
        private readonly HashSet<int> _placementBoneBuffer = new HashSet<int>();
        /// <summary>
        /// Guards the UpdateLocal subscription so ApplyPreviewPlacement is attached at most once
        /// per component, however many times the holds are rebuilt.
        /// </summary>
        private bool _placementHookAdded;

        /// <summary>
        /// When Absolute is true, X and Y overwrite the bone's local position; otherwise they are
        /// added to the value the animation wrote that frame.
        /// </summary>
        private struct PlacementAdjust
        {
            public int BoneIndex;
            public bool Absolute;
            public float X;
            public float Y;
        }

        /// <summary>
        /// Depth counts ancestors, so the root is 0 and its grandchildren are 2; deeper bones are
        /// not used as placement bones.
        /// </summary>
        private const int PLACEMENT_BONE_MAX_DEPTH = 2;

        [SerializeField] private AudioSource _audioSource;

        private const string ANIM_IDLE_PREFIX = "idle";
        private const string ANIM_CLICK_PREFIX = "click";
        private const string ANIM_LOBBY_INIT = "idle1";
        private const string ANIM_2P_WAIT = "game_idle";
        private const string SUFFIX_FULL_BODY = "_FullBody";
        private const string SUFFIX_MATCH = "_character";
        private const string LOC_KEY_CHARACTER_NOT_OWNED = "530";

        // 캐릭터 ID별 클릭 히트영역 크기
        private const int CHARACTER_ID_SHORT_HITBOX = 100003; // 히트영역이 좁은 캐릭터용 예외 (좌/우 744, 상/하 1400)
        private const float HIT_AREA_WIDTH = 744f;
        private const float HIT_AREA_HEIGHT_DEFAULT = 1800f;
        private const float HIT_AREA_HEIGHT_SHORT = 1400f;

        // 로비 스파인 클릭 재생 규칙
        // idle1은 초기화 시 재생
        // 클릭 애니메이션은 click1/click2/click3 중 랜덤 1개를 재생함
        private const int LOBBY_CLICK_ANIM_COUNT = 3;
        /// <summary>
        /// PlaySpine calls Random.Range with an exclusive upper bound, so it picks 0 or 1 and plays
        /// click1 or click2.
        /// </summary>
        private const int CLICK_ANIM_COUNT = 2;
        /// <summary>
        /// The idle index wraps after this value, giving idle1, idle2, idle1 and so on.
        /// </summary>
        private const int IDLE_ANIM_CYCLE_MAX = 2;
        private readonly List<int> _lobbyClickCandidates = new List<int>(LOBBY_CLICK_ANIM_COUNT);
        /// <summary>
        /// Read by LobbyAutoPlaySpine: when true, idle1 plays once before a click; when false, that
        /// step is skipped once and the flag is set back to true.
        /// </summary>
        public bool isLoopIdleFrist = true;

        #region Init
        /// <summary>
        /// Must be called before any other method because it assigns _spineCharacter. Callbacks are
        /// nulled before subscribing, so a second call does not double-fire the tap or hold
        /// handlers. Audio mute and volume come from the saved local config.
        /// </summary>
        public void Initialize()
        {
            _openHold = true;
            _spineCharacter = this.GetComponent<SkeletonGraphic>();

            if (null != _buttonCharacterIsHold)
            {
                _spineCharacter.raycastTarget = true;
                _buttonCharacterIsHold.OnClickCallback = null;
                _buttonCharacterIsHold.OnHoldCallback = null;
                _buttonCharacterIsHold.OnClickCallback += ClickChangedSpine;
                _buttonCharacterIsHold.OnHoldCallback += CheckFavoriteCharacter;

                if (null != _btnLobbySpineCharacter)
                {
                    _btnLobbySpineCharacter.AddComponent<ClickEventWithSound>().OnClickCall = this.ClickGoToCharacterList;
                }
            }

            if (null != _audioSource)
            {
                var effectToggle = Singleton.Singleton<LocalConfig>.Inst.GetData().LobbyEffect;
                var effectVolume = Singleton.Singleton<LocalConfig>.Inst.GetData().LobbyEffectVolume;
                _audioSource.mute = !effectToggle;
                _audioSource.volume = effectVolume;
            }
        }

        public void SetEffectMute(bool data)
        {
            if (null != _audioSource)
            {
                _audioSource.mute = data;
            }
        }

        public void SetEffectVolume(float data)
        {
            if (null != _audioSource)
            {
                _audioSource.volume = data;
            }
        }

        public void SetOpenHold(bool active)
        {
            _openHold = active;
        }

        /// <summary>
        /// With a SkeletonDataAsset, the character is shown and started at once. Without one,
        /// CheckSkin loads the full-body data for characterSkin asynchronously and makes the object
        /// visible whatever show says. A false canClick disables the hold button; a true value
        /// leaves its state unchanged.
        /// </summary>
        public void SetCharacterSkin(int characterID, string characterSkin, SkeletonDataAsset skeletonDataAsset = null, bool canClick = true, bool show = true)
        {
            _characterID = characterID;
            _characterSkin = characterSkin;
            if (null != _btnLobbySpineCharacter)
            {
                // Tap area size depends only on the character ID: the single ID in
                // CHARACTER_ID_SHORT_HITBOX gets 744 by 1400, and every other ID gets 744 by 1800.
                _btnLobbySpineCharacter.GetComponent<RectTransform>().sizeDelta = (characterID == CHARACTER_ID_SHORT_HITBOX)
                    ? new Vector2(HIT_AREA_WIDTH, HIT_AREA_HEIGHT_SHORT)
                    : new Vector2(HIT_AREA_WIDTH, HIT_AREA_HEIGHT_DEFAULT);
            }
            if (null != _buttonCharacterIsHold && false == canClick)
            {
                _buttonCharacterIsHold.enabled = false;
            }

            if (null != skeletonDataAsset)
            {
                CharacterActive(show);
                // Only sets the material, graying the character when it is absent from the cached
                // character list.
                HavingCheck();

                _spineCharacter.skeletonDataAsset = skeletonDataAsset;
                _spineCharacter.Initialize(true);
                _spineCharacter.raycastTarget = true;

                if (null != _btnLobbySpineCharacter)
                {
                    // The lobby button marks the lobby layout, which runs the idle1/click loop;
                    // otherwise the idle cycle with tap-triggered clicks runs.
                    LobbyAutoPlaySpine();
                }
                else
                {
                    PlaySpine();
                }
            }
            else
            {
                CheckSkin();
            }
        }

        /// <summary>
        /// Uses the default material when _characterID appears in the cached character list and the
        /// gray one when it does not; if the list itself is null, the material is left unchanged.
        /// </summary>
        public void HavingCheck()
        {
            if (null == Singleton.Singleton<CacheData>.Inst.CharacterListInfo)
            {
                return;
            }

            var characterData = Singleton.Singleton<CacheData>.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == _characterID);
            _spineCharacter.material = (null != characterData) ? _materialDefault : _materialGray;
        }

        /// <summary>
        /// Loads the skeleton named by the skin plus the full-body suffix, and a null result hides
        /// the whole object. The null check on this catches a component destroyed before the
        /// callback arrives. The id check drops results that a newer load has overtaken.
        /// </summary>
        public void CheckSkin()
        {
            int requestId = ++_loadRequestId;
            Singleton.Singleton<SpineCacheData>.Inst.LoadData(_characterSkin + SUFFIX_FULL_BODY, (info) =>
            {
                if (null == this || requestId != _loadRequestId)
                {
                    return;
                }

                if (null != info)
                {
                    CharacterActive(true);

                    _spineCharacter.skeletonDataAsset = info;
                    _spineCharacter.Initialize(true);
                    _spineCharacter.raycastTarget = true;

                    if (null != _btnLobbySpineCharacter)
                    {
                        LobbyAutoPlaySpine();
                    }
                    else
                    {
                        PlaySpine();
                    }
                }
                else
                {
                    CharacterActive(false);
                }
            });
        }

        /// <summary>
        /// Loads the in-game skeleton for a character and skin. An empty skin string falls back to
        /// the first entry of the character's skin list; for example, a first entry of 5 gives "5".
        /// int.Parse normalizes the skin text before the table lookup, so "05" and "5" find the
        /// same row, and non-numeric text throws. The asset name is the table's SKIN_ID plus the
        /// match suffix.
        /// </summary>
        public void SetCharacterGame(int characterID, string characterSkin)
        {
            if (characterSkin == "")
            {
                var chaectorSkinIndex = Singleton.Singleton<CharacterTable>.Inst.FindDataByID(characterID).CHARACTERS_SKINS[0];
                characterSkin = chaectorSkinIndex.ToString();
            }

            var data = Singleton.Singleton<SkinTable>.Inst.FindDataByCharacterID($"{characterID}", $"{int.Parse(characterSkin)}");

            // Bumped even when no table row is found, so any load still in flight is discarded and
            // the character already shown stays as it is.
            int requestId = ++_loadRequestId;

            if (data != null)
            {
                Singleton.Singleton<SpineCacheData>.Inst.LoadData($"{data.SKIN_ID}{SUFFIX_MATCH}", (info) =>
                {
                    if (null == this || requestId != _loadRequestId)
                    {
                        return;
                    }

                    if (null != info)
                    {
                        CharacterActive(true);

                        _spineCharacter.skeletonDataAsset = info;
                        _spineCharacter.Initialize(true);
                        // Raycasts are off in game mode, so the character takes no pointer input.
                        _spineCharacter.raycastTarget = false;

                        PlayGameAnimation();
                    }
                    else
                    {
                        CharacterActive(false);
                    }
                });
            }
        }
        /// <summary>
        /// The names are stored first so that a later SetCharacterGame load picks them up through
        /// PlayGameAnimation; playback starts now only if a skeleton is already loaded and the
        /// object is active.
        /// </summary>
        public void SetGamePreviewAnimation(string animation, string loopAnimation)
        {
            _previewAnimation = animation;
            _previewLoopAnimation = loopAnimation;

            if (null == _spineCharacter || null == _spineCharacter.skeletonDataAsset || !gameObject.activeInHierarchy)
            {
                return;
            }

            PlayGameAnimation();
        }

        /// <summary>
        /// Clears the audio clip and track 0; Initialize must have run because _spineCharacter is
        /// used without a null check.
        /// </summary>
        public void Stop()
        {
            if (null != _audioSource)
            {
                _audioSource.clip = null;
                _audioSource.Stop();
            }

            _spineCharacter.Initialize(true);
            _spineCharacter.AnimationState.ClearTrack(0);
        }

        void CharacterActive(bool status)
        {
            this.gameObject.SetActive(status);
        }
        #endregion

        #region Button Event
        /// <summary>
        /// Hold handler: does nothing when _openHold is false; otherwise it broadcasts the cached
        /// skin list and then takes the same path as the list button.
        /// </summary>
        private void CheckFavoriteCharacter()
        {
            if (false == _openHold)
            {
                return;
            }

            //Trigger Event
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, 0, 0, null, null, Singleton.Singleton<CacheData>.Inst.SkinListInfo, null, 0, 0, CharacterMode.None, 0, SkillEditorType.TrailEditor, false, false, false, null, null, null, null, 0, null, null, null);
            ClickGoToCharacterList();
        }

        /// <summary>
        /// The flag sends PlaySpine into its click branch, and PlaySpine clears it straight away.
        /// </summary>
        private void ClickChangedSpine()
        {
            if (false == _isClick)
            {
                _isClick = true;
                PlaySpine();
            }
        }

        /// <summary>
        /// With no cached characters, a localized tip is shown instead of opening the character
        /// info view.
        /// </summary>
        private void ClickGoToCharacterList()
        {
            if (null == Singleton.Singleton<CacheData>.Inst.CharacterListInfo || null == Singleton.Singleton<CacheData>.Inst.CharacterListInfo.Characters || 0 == Singleton.Singleton<CacheData>.Inst.CharacterListInfo.Characters.Count)
            {
                Singleton.Singleton<BaseCreate>.Inst.CloneFastTip(() =>
                {
                    FastTipEvent.Trigger(FastTipEventType.Tip, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_CHARACTER_NOT_OWNED));
                });
            }
            else
            {
                LobbyEvent.Trigger(LobbyEventType.ClickCharacterGoToInfo, LobbyTarget.None, StoreTarget.None, null, null, null, _characterID);
            }
        }
        #endregion

        #region Play Skin
        /// <summary>
        /// Re-initializes the skeleton, plays idle1 once and moves to PlayAct when it completes; if
        /// idle1 is missing or the first-idle flag is off, it goes straight to PlayAct.
        /// </summary>
        private void LobbyAutoPlaySpine()
        {
            _spineCharacter.Initialize(true);

            if (isLoopIdleFrist && HasAnimation(ANIM_LOBBY_INIT))
            {
                _spineCharacter.AnimationState.SetAnimation(0, ANIM_LOBBY_INIT, false).Complete += (v) =>
                {
                    PlayAct();
                };
            }
            else
            {
                isLoopIdleFrist = true;
                PlayAct();
            }
        }

        // click1/click2/click3 중 1개 선택 재생 → 후 LobbyAutoPlaySpine
        private void PlayAct()
        {
            _spineCharacter.Initialize(true);
            if (null != _spineCharacter.AnimationState)
            {
                _spineCharacter.AnimationState.ClearTrack(0);
            }

            // Collects which of click1 to click3 this skeleton has; with only click1 and click3
            // the list is [1, 3], and one of those is chosen uniformly.
            _lobbyClickCandidates.Clear();
            for (int i = 1; i <= LOBBY_CLICK_ANIM_COUNT; i++)
            {
                if (HasAnimation($"{ANIM_CLICK_PREFIX}{i}"))
                {
                    _lobbyClickCandidates.Add(i);
                }
            }
            // Without any click animation, idle1 loops on its own and the chain ends here; if
            // idle1 is missing too, the track stays empty.
            if (0 == _lobbyClickCandidates.Count)
            {
                if (HasAnimation(ANIM_LOBBY_INIT))
                {
                    _spineCharacter.AnimationState.SetAnimation(0, ANIM_LOBBY_INIT, true);
                }
                return;
            }
            var animIndex = _lobbyClickCandidates[Random.Range(0, _lobbyClickCandidates.Count)];
            PlayVoice(animIndex);
            // On completion control returns to LobbyAutoPlaySpine, so the lobby alternates idle1
            // and a random click indefinitely.
            _spineCharacter.AnimationState.SetAnimation(0, $"{ANIM_CLICK_PREFIX}{animIndex}", false).Complete += (v) =>
            {
                LobbyAutoPlaySpine();
            };
        }

        private void PlayVoice(int index)
        {
        }

        // 클릭 시 click 애니메이션, 그 외 idle1↔idle2 순환
        private void PlaySpine()
        {
            _spineCharacter.Initialize(true);
            _spineCharacter.raycastTarget = true;

            // A pending tap clears track 0 and plays click1 or click2 once, then calls PlaySpine
            // again to resume the idle cycle; a missing click animation resumes it immediately.
            if (_isClick)
            {
                _isClick = false;
                var rand = Random.Range(0, CLICK_ANIM_COUNT);
                var clickAnimationName = $"{ANIM_CLICK_PREFIX}{rand + 1}";
                if (null != _spineCharacter.AnimationState)
                {
                    _spineCharacter.AnimationState.ClearTrack(0);
                }
                if (HasAnimation(clickAnimationName))
                {
                    _spineCharacter.AnimationState.SetAnimation(0, clickAnimationName, false).Complete += (v) =>
                    {
                        PlaySpine();
                    };
                }
                else
                {
                    PlaySpine();
                }

                return;
            }

            // First Idle
            _idleIndex++;
            // _idleIndex goes 0 to 1 to 2, and 3 wraps back to 1, so successive calls play idle1,
            // idle2, idle1 and so on.
            if (_idleIndex > IDLE_ANIM_CYCLE_MAX)
            {
                _idleIndex = 1;
            }

            PlayIdle($"{ANIM_IDLE_PREFIX}{_idleIndex}");
        }

        /// <summary>
        /// Plays the given idle once and returns to PlaySpine when it completes. If that idle is
        /// missing but the other one exists (idle2 when the index is 1, idle1 when it is 2),
        /// PlaySpine is called to move on to it. If neither exists, nothing plays and the cycle
        /// stops.
        /// </summary>
        private void PlayIdle(string idleAnimName)
        {
            if (null != _spineCharacter.AnimationState)
            {
                _spineCharacter.AnimationState.ClearTrack(0);
            }

            if (HasAnimation(idleAnimName))
            {
                _spineCharacter.AnimationState.SetAnimation(0, idleAnimName, false).Complete += (v) =>
                {
                    PlaySpine();
                };
            }
            else if (HasAnimation($"{ANIM_IDLE_PREFIX}{_idleIndex % IDLE_ANIM_CYCLE_MAX + 1}"))
            {
                PlaySpine();
            }
        }
        /// <summary>
        /// Game-mode playback on track 0: a one-shot preview followed by the preview loop or
        /// game_idle; failing that, the preview loop alone; failing that, game_idle looping. Names
        /// the skeleton lacks are treated as unset.
        /// </summary>
        private void PlayGameAnimation()
        {
            _spineCharacter.Initialize(true);
            var state = _spineCharacter.AnimationState;
            if (null == state)
            {
                return;
            }

            var hasPreviewAnimation = false == string.IsNullOrEmpty(_previewAnimation) && HasAnimation(_previewAnimation);
            var hasPreviewLoopAnimation = false == string.IsNullOrEmpty(_previewLoopAnimation) && HasAnimation(_previewLoopAnimation);
            var fallbackAnimation = HasAnimation(ANIM_2P_WAIT) ? ANIM_2P_WAIT : null;
            // Corrections are rebuilt before the animations are set, so ApplyPreviewPlacement
            // already has entries for them on the next update.
            BuildPreviewPlacementHolds(hasPreviewAnimation ? _previewAnimation : null, hasPreviewLoopAnimation ? _previewLoopAnimation : null, fallbackAnimation);

            if (hasPreviewAnimation)
            {
                state.SetAnimation(0, _previewAnimation, false);
                var followLoop = hasPreviewLoopAnimation ? _previewLoopAnimation : fallbackAnimation;
                if (null != followLoop)
                {
                    state.AddAnimation(0, followLoop, true, 0f);
                }
            }
            else if (hasPreviewLoopAnimation)
            {
                state.SetAnimation(0, _previewLoopAnimation, true);
            }
            else if (null != fallbackAnimation)
            {
                state.SetAnimation(0, fallbackAnimation, true);
            }
        }

        // 미리보기 애니메이션 재생 중 배치 본이 game_idle 위치를 유지하도록 보정값을 만든다.
        private void BuildPreviewPlacementHolds(string mainAnimation, string loopAnimation, string idleAnimation)
        {
            _previewPlacementHolds.Clear();
            // Needs game_idle as the reference and at least one preview animation; otherwise the
            // dictionary stays empty and ApplyPreviewPlacement does nothing.
            if (null == idleAnimation || (null == mainAnimation && null == loopAnimation))
            {
                return;
            }

            var skeleton = _spineCharacter.Skeleton;
            var data = skeleton.Data;
            var idle = data.FindAnimation(idleAnimation);
            if (null == idle)
            {
                return;
            }

            // A null name becomes an empty string, so FindAnimation returns null and
            // AddPlacementHolds skips it.
            AddPlacementHolds(data.FindAnimation(mainAnimation ?? string.Empty), idle, skeleton);
            AddPlacementHolds(data.FindAnimation(loopAnimation ?? string.Empty), idle, skeleton);
            if (_previewPlacementHolds.Count > 0 && false == _placementHookAdded)
            {
                // Stays subscribed across rebuilds; when a later rebuild leaves the dictionary
                // empty, the handler returns at its first check.
                _spineCharacter.UpdateLocal += ApplyPreviewPlacement;
                _placementHookAdded = true;
            }
        }

        /// <summary>
        /// For each bone that game_idle translates and that sits at most two levels below the root,
        /// records how to move that bone in the target animation so it ends where game_idle's first
        /// key puts it. Skips null targets, game_idle itself and targets already processed.
        /// </summary>
        private void AddPlacementHolds(Animation target, Animation idle, Skeleton skeleton)
        {
            if (null == target || ReferenceEquals(target, idle) || _previewPlacementHolds.ContainsKey(target))
            {
                return;
            }

            List<PlacementAdjust> holds = null;
            var handled = _placementBoneBuffer;
            handled.Clear();

            var bones = skeleton.Bones;
            var idleTimelines = idle.Timelines;
            for (int i = 0; i < idleTimelines.Count; i++)
            {
                // Only exact TranslateTimeline instances are used; bone indices out of range or
                // already handled are skipped.
                var idleTimeline = AsTranslate(idleTimelines.Items[i]);
                if (null == idleTimeline)
                {
                    continue;
                }

                int boneIndex = idleTimeline.BoneIndex;
                if (boneIndex < 0 || boneIndex >= bones.Count || handled.Contains(boneIndex))
                {
                    continue;
                }

                var placementBone = bones.Items[boneIndex].Data;
                if (GetBoneDepth(placementBone) > PLACEMENT_BONE_MAX_DEPTH)
                {
                    continue;
                }

                // Each key takes three floats (time, x, y), so fewer than three means no usable
                // key; indices 1 and 2 are the first key's x and y.
                var idleFrames = idleTimeline.Frames;
                if (null == idleFrames || idleFrames.Length < 3)
                {
                    continue;
                }

                var targetFrames = FindTranslate(target, boneIndex)?.Frames;
                bool hasTargetTranslate = targetFrames != null && targetFrames.Length >= 3;

                float absoluteX = placementBone.X + idleFrames[1];   // setupX + TimelineValue = 최종 본 X
                float absoluteY = placementBone.Y + idleFrames[2];
                float baseX = placementBone.X;
                float baseY = placementBone.Y;

                // Worked example: a setup X of 10 and an idle first key of 5 give an absolute X of
                // 15. If the target's last key is -3, the base is 7 and the relative hold adds 8.
                // With no target translate, the hold is absolute and pins X to 15.
                if (hasTargetTranslate)
                {
                    // 대상 애니메이션 마지막 키 = setupPose + localTargetValue
                    int last = targetFrames.Length - 3;
                    baseX = placementBone.X + targetFrames[last + 1];
                    baseY = placementBone.Y + targetFrames[last + 2];
                }

                float deltaX = absoluteX - baseX;
                float deltaY = absoluteY - baseY;
                if (null == holds)
                {
                    holds = new List<PlacementAdjust>();
                }

                holds.Add(new PlacementAdjust
                {
                    BoneIndex = boneIndex,
                    Absolute = false == hasTargetTranslate,
                    X = hasTargetTranslate ? deltaX : absoluteX,
                    Y = hasTargetTranslate ? deltaY : absoluteY,
                });
                handled.Add(boneIndex);

                // When the target has no translate for the placement bone, the delta passed on is
                // measured from the setup pose.
                AddSiblingAdjusts(target, placementBone, deltaX, deltaY, bones, handled, holds);
            }

            if (null != holds)
            {
                _previewPlacementHolds[target] = holds;
            }
        }

        /// <summary>
        /// Adds relative holds for bones that the target animation translates and that share the
        /// placement bone's parent, so these siblings shift by the same delta. Bones already in
        /// handled, including those added for earlier placement bones, are skipped.
        /// </summary>
        private static void AddSiblingAdjusts(Animation target, BoneData placementBone, float deltaX, float deltaY, ExposedList<Bone> bones, HashSet<int> handled, List<PlacementAdjust> holds)
        {
            var timelines = target.Timelines;
            for (int i = 0; i < timelines.Count; i++)
            {
                var timeline = AsTranslate(timelines.Items[i]);
                if (null == timeline)
                {
                    continue;
                }

                int boneIndex = timeline.BoneIndex;
                if (boneIndex < 0 || boneIndex >= bones.Count || handled.Contains(boneIndex))
                {
                    continue;
                }

                if (bones.Items[boneIndex].Data.Parent != placementBone.Parent)
                {
                    continue;
                }

                holds.Add(new PlacementAdjust
                {
                    BoneIndex = boneIndex,
                    Absolute = false,
                    X = deltaX,
                    Y = deltaY,
                });
                handled.Add(boneIndex);
            }
        }

        /// <summary>
        /// Subscribed to UpdateLocal, so it runs after the animation writes local bone values and
        /// before world transforms are computed. Only the animation currently on track 0 is
        /// corrected, so the holds switch by themselves when the preview one-shot hands over to its
        /// loop. Relative holds exist only for bones the target animation translates, so each frame
        /// they add to a value the animation has just written.
        /// </summary>
        private void ApplyPreviewPlacement(ISkeletonAnimation animated)
        {
            if (_previewPlacementHolds.Count == 0 || null == _spineCharacter)
            {
                return;
            }

            var current = _spineCharacter.AnimationState?.GetCurrent(0);
            if (null == current || false == _previewPlacementHolds.TryGetValue(current.Animation, out var holds))
            {
                return;
            }

            var bones = _spineCharacter.Skeleton.Bones;
            for (int i = 0; i < holds.Count; i++)
            {
                var hold = holds[i];
                // Skips holds whose index is beyond the skeleton's current bone count.
                if (hold.BoneIndex >= bones.Count)
                {
                    continue;
                }

                var bone = bones.Items[hold.BoneIndex];
                if (hold.Absolute)
                {
                    bone.X = hold.X;
                    bone.Y = hold.Y;
                }
                else
                {
                    bone.X += hold.X;
                    bone.Y += hold.Y;
                }
            }
        }

        /// <summary>
        /// The exact type match excludes subclasses of TranslateTimeline, so only timelines of
        /// exactly this type are read as x/y keys.
        /// </summary>
        private static TranslateTimeline AsTranslate(Timeline timeline)
        {
            return (timeline is TranslateTimeline t && t.GetType() == typeof(TranslateTimeline)) ? t : null;
        }

        /// <summary>
        /// Returns the first exact translate timeline for the bone, or null if there is none.
        /// </summary>
        private static TranslateTimeline FindTranslate(Animation animation, int boneIndex)
        {
            var timelines = animation.Timelines;
            for (int i = 0; i < timelines.Count; i++)
            {
                if (AsTranslate(timelines.Items[i]) is TranslateTimeline t && t.BoneIndex == boneIndex)
                {
                    return t;
                }
            }
            return null;
        }

        private static int GetBoneDepth(BoneData boneData)
        {
            int depth = 0;
            for (var p = boneData.Parent; null != p; p = p.Parent)
            {
                depth++;
            }
            return depth;
        }

        /// <summary>
        /// Needs a skeleton already initialized from data; it looks the name up in the skeleton's
        /// shared data.
        /// </summary>
        private bool HasAnimation(string animationName)
        {
            return _spineCharacter.Skeleton.Data.FindAnimation(animationName) != null;
        }
        #endregion
    }
}
