/*
 * Drives the battle-screen background by turning vibration, time-scale, background, tutorial and
 * skill events into changes on two Spine skeletons (a background layer and an item layer), a
 * screen shake, a static background sprite and music requests. Scene rows come from SceneTable,
 * and audio, Spine and texture assets arrive through asynchronous cache callbacks, so most visual
 * changes happen inside those callbacks. The start-of-battle music and reveal animation sit behind
 * a two-flag gate. StartBackground arms it once the skeleton is set up, PlayGameStartEffect
 * requests it, and TryPlayGameStartEffect fires it once when both flags are set. Day or night loop
 * clips are chosen by ResolveTypeIndex and kept in _typeIndex for later skill reactions.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Utility;
using Utility.Singleton;
using Utility.Event;
using Utility.Other;
using System;

namespace QUAMEDOR
{
    /// <summary>
    /// Only the GameBackgroundEvent handler checks that _spineBg is bound; the time-scale,
    /// vibration, tutorial and skill handlers assume InitializeUI has already filled the fields.
    /// </summary>
    public class CanvasGameBackground : BaseUIController, IEventListener<VibrationEvent>, IEventListener<TimeScaleEvent>, IEventListener<GameBackgroundEvent>, IEventListener<BaseTutorialEvent>, IEventListener<TutorialPart2Event>, IEventListener<CharacterSkillEvent>
    {
        /// <summary>
        /// Child node names looked up under this transform in InitializeUI; the img_Background node
        /// supplies both the Image and the CanvasVibration component.
        /// </summary>
        private const string SPINE_BG_KEY = "spine_bg";
        private const string SPINE_ITEM_KEY = "spine_item";
        private const string CANVAS_VIBRATION_KEY = "img_Background";

        /// <summary>
        /// Spine clip names must match the skeleton data exactly, spelling included; the two start
        /// clips are the one-shot reveals picked from GAMESTART_EFFECT.
        /// </summary>
        private const string ANIM_START_BOTTOM_01 = "start_botton_01";
        private const string ANIM_START_BOTTOM_02 = "start_botton_02";
        private const string ANIM_OBJECT_SHAKE_BOTTOM = "object_shake__botton_01";
        /// <summary>
        /// Filled with _typeIndex, so index 1 yields loop_botton_01 (day) and index 2 yields
        /// loop_botton_02 (night); the item layer uses the same number plus the _item suffix.
        /// </summary>
        private const string ANIM_LOOP_BOTTOM_FORMAT = "loop_botton_0{0}";
        private const string ANIM_LOOP_BOTTOM_ITEM_FORMAT = "loop_botton_0{0}_item";
        /// <summary>
        /// Local hours in the range [6, 14) count as day in ResolveTypeIndex; 14, 23 and 5 all
        /// count as night.
        /// </summary>
        private const int HOUR_MORNING_START = 6;
        private const int HOUR_EVENING_START = 14;
        private const int TYPE_INDEX_DAY = 1;
        private const int TYPE_INDEX_NIGHT = 2;
        private const int TUTORIAL_TYPE_INDEX = 1;

        private Spine.Unity.SkeletonGraphic _spineBg;
        private Spine.Unity.SkeletonGraphic _spineItem;
        private CanvasVibration _canvasVibration;
        private Image _img_Background;
        /// <summary>
        /// Reveal clip played by TryPlayGameStartEffect; an empty string means no reveal, so only
        /// the start music can play.
        /// </summary>
        private string _gameStartAnimation = ANIM_START_BOTTOM_01;
        /// <summary>
        /// Last day/night index resolved by either loop method; the PowerfulStrike reaction reads
        /// it to return the item layer to the matching loop.
        /// </summary>
        private int _typeIndex;

        /// <summary>
        /// 戰鬥開始音樂與 reveal 動畫的倒數集結狀態。
        /// _gameStartArmed    ：本場已經綁好背景（StartBackground）
        /// _gameStartRequested：本場已收到開始特效請求（PlayGameStartEffect）。
        /// 兩者都為 true 才播放開始音樂與 reveal，避免背景與準備/開始階段事件先後順序問題。
        /// </summary>
        private string _pendingGameStartOst;
        /// <summary>
        /// Loop state captured when the gate is armed, so the loop restored after the reveal
        /// belongs to the scene that armed it.
        /// </summary>
        private string _pendingAnimationState;
        /// <summary>
        /// Scene ID attached to the start-music ClipInfo, copied into a local before the async
        /// load.
        /// </summary>
        private int _pendingGameStartSceneID;
        private bool _gameStartArmed;
        private bool _gameStartRequested;

        /// <summary>
        /// When the battle tutorial starts, both layers get a loop with no forced state; with the
        /// default sceneID 1 the tutorial override does not apply, so the local clock decides day
        /// or night.
        /// </summary>
        public void OnEventTrigger(BaseTutorialEvent events)
        {
            switch (events.Type)
            {
                case BaseTutorialType.StartBattleTutorial:
                    LoopItem(null);
                    TimeSetLoopBackground();
                    break;
            }
        }

        /// <summary>
        /// Subscribed so the listener set is complete, but every TutorialPart2Event is ignored.
        /// </summary>
        public void OnEventTrigger(TutorialPart2Event events) { }

        public void OnEventTrigger(GameBackgroundEvent events)
        {
            // Every background event is dropped until InitializeUI has bound the skeleton,
            // PlayGameStartEffect included, so a request arriving earlier is not remembered.
            if (_spineBg == null) return;

            switch (events.Type)
            {
                case GameBackgroundEventType.LoadBG:
                    // 批次換場可能打進 SceneID == 0；無法解析的場景不應「換成別場背景」。
                    if (events.SceneID == 0)
                        break;
                    SceneClass data = SceneTable.Inst.FindDataByID(events.SceneID);
                    if (data == null)
                    {
                        Debug.LogError(string.Format(
                            "[CanvasGameBackground] SceneTable 查無 SceneID={0}，略過載入背景(LoadBG)",
                            events.SceneID));
                        break;
                    }

                    // LoadBG only swaps the static sprite; the Spine layers keep their current
                    // skeleton and animations.
                    LoadBG(data.BACKGROUND_ID);
                    break;
                case GameBackgroundEventType.StopBackground:
                    // SceneID==0：不做任何事。
                    if (events.SceneID == 0)
                        break;
                    SceneClass stopData = SceneTable.Inst.FindDataByID(events.SceneID);
                    if (stopData == null)
                    {
                        Debug.LogError(string.Format(
                            "[CanvasGameBackground] SceneTable 查無 SceneID={0}，略過載入背景(StopBackground)",
                            events.SceneID));
                        break;
                    }

                    // Music is requested independently of the Spine load, so the BGM can change
                    // even when the skeleton fails to load.
                    AudioCacheData.Inst.LoadData(stopData.SCENE_BGM, (AudioClip audioClip) =>
                    {
                        ClipInfo info = new ClipInfo();
                        info.ID = events.SceneID;
                        info.Name = stopData.SCENE_BGM;
                        info.Clip = audioClip;
                        SoundEvent.Trigger(SoundEventType.PlayBGM, SceneType.TitleScreen, SoundStateType.None, clipInfo: info);
                    });

                    // Spine 載入失敗時不改 skeletonDataAsset / ANIMATION_STATE，依舊顯示上一場（或目前）背景。
                    SpineCacheData.Inst.LoadData(stopData.BACKGROUND_ID, (bgData) =>
                    {
                        if (bgData == null)
                        {
                            Debug.LogError(string.Format(
                                "[CanvasGameBackground] Spine 載入失敗 SceneID={0} key={1}，維持上一場背景(StopBackground)",
                                events.SceneID,
                                stopData.BACKGROUND_ID));
                            return; // 不呼叫 LoopItem／TimeSetLoopBackground，避免動畫與 skeleton 不一致
                        }
                        // Both layers share one skeleton asset; Initialize(true) rebuilds them so
                        // the loop clips resolve against the new data before LoopItem and
                        // TimeSetLoopBackground set them.
                        _spineBg.skeletonDataAsset = bgData;
                        _spineItem.skeletonDataAsset = bgData;
                        _spineBg.Initialize(true);
                        _spineItem.Initialize(true);
                        // Passes the real SceneID, so during a tutorial any scene other than 1 is
                        // forced to day.
                        LoopItem(stopData.ANIMATION_STATE, events.SceneID);
                        TimeSetLoopBackground(stopData.ANIMATION_STATE, events.SceneID);
                    }, true);
                    break;
                case GameBackgroundEventType.StartBackground:
                    // Both flags reset when this event arrives, so only a PlayGameStartEffect
                    // received after it, including one received while the Spine load is pending,
                    // counts toward this scene's gate.
                    _gameStartArmed = false;
                    _gameStartRequested = false;

                    SceneClass sceneData = SceneTable.Inst.FindDataByID(events.SceneID);

                    // An unknown SceneID (or 0) skips audio and Spine loading and just starts
                    // clock-based loops on whatever skeleton is loaded.
                    if (sceneData != null)
                    {
                        AudioCacheData.Inst.LoadData(sceneData.SCENE_BGM, (AudioClip audioClip) =>
                        {
                            ClipInfo info = new ClipInfo();
                            info.ID = events.SceneID;
                            info.Name = sceneData.SCENE_BGM;
                            info.Clip = audioClip;
                            SoundEvent.Trigger(SoundEventType.PlayBGM, SceneType.TitleScreen, SoundStateType.None, clipInfo: info);
                        });

                        SpineCacheData.Inst.LoadData(sceneData.BACKGROUND_ID, (bgData) =>
                        {
                            // On a failed load the previous skeleton stays, but the branches below
                            // still set loop animations on it.
                            if (bgData != null)
                            {
                                _spineBg.skeletonDataAsset = bgData;
                                _spineBg.Initialize(true);
                                _spineItem.skeletonDataAsset = bgData;
                                _spineItem.Initialize(true);
                            }
                            else
                            {
                                Debug.LogError(string.Format(
                                    "[CanvasGameBackground] Spine 載入失敗 SceneID={0} key={1}，維持上一場背景(StartBackground)",
                                    events.SceneID,
                                    sceneData.BACKGROUND_ID));
                            }

                            // Three paths. While TutorialPart2 is in progress, sceneID 0 is used,
                            // which forces day when a tutorial is active. A reconnect resumes the
                            // loops with sceneID 1. A normal start arms the gate, and it is the
                            // only path that can play start music or the reveal.
                            if (CacheData.Inst.TutorialPart2Status > 0)
                            {
                                LoopItem(sceneData.ANIMATION_STATE, 0);
                                TimeSetLoopBackground(sceneData.ANIMATION_STATE, 0);
                            }
                            else if (CacheData.Inst.ReconnectInfo.Reconnect)
                            {
                                LoopItem(sceneData.ANIMATION_STATE, 1);
                                TimeSetLoopBackground(sceneData.ANIMATION_STATE, 1);
                            }
                            else
                            {
                                // StartDrone goes back out through the same event type with
                                // SceneID 0; this handler has no case for it, so only other
                                // listeners react.
                                GameBackgroundEvent.Trigger(GameBackgroundEventType.StartDrone, 0, sceneData.TIME_SIGN);

                                // 記下「開始音樂 + reveal 動畫」，等開始特效請求（PlayGameStartEffect）
                                // 收到、Spine 骨架也就緒（僅備妥不播放）後再一起觸發；
                                // 不論先收到背景或先收到請求皆可達成集結。
                                _pendingGameStartOst = sceneData.GAMESTART_OST;
                                _pendingGameStartSceneID = events.SceneID;

                                // Maps the scene's effect text to a reveal clip; any other text,
                                // empty included, clears the reveal.
                                switch (sceneData.GAMESTART_EFFECT)
                                {
                                    case "實戰模擬":
                                        _gameStartAnimation = ANIM_START_BOTTOM_01;
                                        break;
                                    case "電子掃描":
                                        _gameStartAnimation = ANIM_START_BOTTOM_02;
                                        break;
                                    default:
                                        _gameStartAnimation = "";
                                        break;
                                }
                                // 背景動畫（骨架初始化）屬「備妥」，可在音樂播之前設定（不計時）。
                                LoopItem(sceneData.ANIMATION_STATE, 1);
                                TimeSetLoopBackground(sceneData.ANIMATION_STATE, 1);
                                _pendingAnimationState = sceneData.ANIMATION_STATE;
                                _gameStartArmed = true;
                                // Fires at once if PlayGameStartEffect already arrived during the
                                // load; otherwise the later request fires it.
                                TryPlayGameStartEffect();
                            }
                        }, true);
                    }
                    else
                    {
                        LoopItem(null);
                        TimeSetLoopBackground();
                    }
                    break;
                case GameBackgroundEventType.PlayGameStartEffect:
                    // The request is kept even with nothing armed and waits for StartBackground's
                    // load callback to arm the gate.
                    _gameStartRequested = true;
                    TryPlayGameStartEffect();
                    break;
            }
        }

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                // FeverTime and Normal both copy the event's scale onto both layers so they stay
                // in step; other types leave the speed unchanged.
                case TimeScaleEventType.FeverTime:
                case TimeScaleEventType.Normal:
                    _spineBg.timeScale = events.TimeScale;
                    _spineItem.timeScale = events.TimeScale;
                    break;
            }
        }

        public void OnEventTrigger(VibrationEvent events)
        {
            // The player's vibration setting gates every shake type, hit shakes included.
            if (!LocalConfig.Inst.GetData().Vibration)
                return;

            switch (events.Type)
            {
                case VibrationEventType.Do:
                    _canvasVibration.DoVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.Pop:
                    _canvasVibration.PopVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.Short:
                    _canvasVibration.ShortVibration();
                    break;
                case VibrationEventType.Hit:
                    _canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    break;
            }
        }

        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);
        }

        public void OnEventTrigger(CharacterSkillEvent events)
        {
            switch (events.Type)
            {
                case CharacterSkillEventType.PowerfulStrike:
                    //會教訓不能亂跳轉
                    if (!TutorialData.Inst.IsTutorial)
                    {
                        // The item layer plays a one-shot shake and then returns to its loop;
                        // Complete reads _typeIndex when it fires, so a day/night change during
                        // the shake is honoured.
                        _spineItem.AnimationState.SetAnimation(0, ANIM_OBJECT_SHAKE_BOTTOM, false).Complete += (v) =>
                        {
                            _spineItem.AnimationState.SetAnimation(0, string.Format(ANIM_LOOP_BOTTOM_ITEM_FORMAT, _typeIndex), true);
                        };
                    }
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // These lookups are used without a null check, unlike the optional lookups in the
            // result module, so the prefab needs all three child nodes.
            _spineBg = Utilities.Select(RootTransformCache, transform, SPINE_BG_KEY).GetComponent<SkeletonGraphic>();
            _spineItem = Utilities.Select(RootTransformCache, transform, SPINE_ITEM_KEY).GetComponent<SkeletonGraphic>();
            _img_Background = Utilities.Select(RootTransformCache, transform, CANVAS_VIBRATION_KEY).GetComponent<Image>();
            _canvasVibration = Utilities.Select(RootTransformCache, transform, CANVAS_VIBRATION_KEY).GetComponent<CanvasVibration>();
            _canvasVibration.InitializeUI();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Each subscription has a matching UnSubscribe in UnregisterEvent; adding an event
            // type needs both, plus an IEventListener interface on the class.
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<GameBackgroundEvent>(this);
            EventMGR.Subscribe<BaseTutorialEvent>(this);
            EventMGR.Subscribe<TutorialPart2Event>(this);
            EventMGR.Subscribe<CharacterSkillEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<GameBackgroundEvent>(this);
            EventMGR.UnSubscribe<BaseTutorialEvent>(this);
            EventMGR.UnSubscribe<TutorialPart2Event>(this);
            EventMGR.UnSubscribe<CharacterSkillEvent>(this);
        }

        /// <summary>
        /// 戰鬥開始音樂與 reveal 動畫的播放點：僅當「本場背景已綁（_gameStartArmed）」與
        /// 「已收到開始特效請求（_gameStartRequested，由 PlayGameStartEffect 觸發）」
        /// 兩者皆成立時才觸發（集結後只觸發一次），避免背景與準備事件先後順序問題。
        /// 兩者（音樂／reveal）皆由此統一觸發、皆備妥（骨架初始化）後集結。
        /// </summary>
        private void TryPlayGameStartEffect()
        {
            if (!_gameStartArmed || !_gameStartRequested)
                return;

            // Clearing both flags before any work means a second PlayGameStartEffect on its own
            // cannot replay the effect; StartBackground must arm the gate again.
            _gameStartArmed = false;
            _gameStartRequested = false;

            if (!string.IsNullOrEmpty(_pendingGameStartOst))
            {
                // Values are copied to locals and the pending OST cleared before the async load,
                // so a new StartBackground overwriting the fields cannot change this callback.
                string ost = _pendingGameStartOst;
                int sceneID = _pendingGameStartSceneID;
                _pendingGameStartOst = null;
                AudioCacheData.Inst.LoadData(ost, (AudioClip audioClip) =>
                {
                    ClipInfo info = new ClipInfo();
                    info.ID = sceneID;
                    info.Name = ost;
                    info.Clip = audioClip;
                    // Uses Play on BattleScreen, unlike the scene music, which goes through
                    // PlayBGM on TitleScreen.
                    SoundEvent.Trigger(SoundEventType.Play, SceneType.BattleScreen, SoundStateType.None, clipInfo: info);
                });
            }
            // _gameStartAnimation keeps its last value between scenes; only the normal path of
            // StartBackground reassigns it.
            if (_gameStartAnimation != "")
            {
                // Captured now so Complete restores this scene's loop; the call uses the default
                // sceneID 1, so the tutorial override is not applied.
                string stateForLoop = _pendingAnimationState;
                _spineBg.AnimationState.SetAnimation(0, _gameStartAnimation, false).Complete += (v) =>
                {
                    TimeSetLoopBackground(stateForLoop);
                };
            }
        }

        /// <summary>
        /// Sets the looping track-0 clip on the background layer and overwrites _typeIndex as a
        /// side effect; for example, a time-based state at 09:00 gives index 1 and loop_botton_01.
        /// </summary>
        private void TimeSetLoopBackground(string state = null, int sceneID = 1)
        {
            _typeIndex = ResolveTypeIndex(state, sceneID);
            _spineBg.AnimationState.SetAnimation(0, string.Format(ANIM_LOOP_BOTTOM_FORMAT, _typeIndex), true);
        }

        /// <summary>
        /// Activates the item object before setting its loop, and overwrites _typeIndex the same
        /// way the background method does.
        /// </summary>
        private void LoopItem(string state, int sceneID = 1)
        {
            _spineItem.gameObject.SetActive(true);
            _typeIndex = ResolveTypeIndex(state, sceneID);
            _spineItem.AnimationState.SetAnimation(0, string.Format(ANIM_LOOP_BOTTOM_ITEM_FORMAT, _typeIndex), true);
        }

        /// <summary>
        /// The forced-morning state gives day, and the forced-evening and forced-dusk states give
        /// night. Any other state, whether time-based, null or unknown, uses the clock: hour 13
        /// gives day, hours 14 and 3 give night.
        /// </summary>
        private int ResolveTypeIndex(string state, int sceneID)
        {
            // 教學對局（sceneID 非 1）一律白天
            if (TutorialData.Inst.IsTutorial && sceneID != 1)
                return TYPE_INDEX_DAY;

            switch (state)
            {
                case "強制早上":
                    return TYPE_INDEX_DAY;
                case "強制晚上":
                case "強制黃昏":
                    return TYPE_INDEX_NIGHT;
                case "依照時間":
                default:
                    // Reads the device's local clock.
                    int hour = DateTime.Now.Hour;
                    if (hour >= HOUR_MORNING_START && hour < HOUR_EVENING_START)
                        return TYPE_INDEX_DAY;
                    break;
            }

            return TYPE_INDEX_NIGHT;
        }

        private void LoadBG(string key)
        {
            // The texture key is the background ID plus _bg. A missing texture hides the image
            // through zero alpha and does not clear the sprite, so the old sprite stays assigned
            // but invisible.
            TextureCacheData.Inst.LoadData(key + "_bg", (sprite) =>
            {
                if (sprite != null)
                {
                    _img_Background.sprite = sprite;
                    _img_Background.color = new Color(1, 1, 1, 1);
                }
                else
                {
                    _img_Background.color = new Color(1, 1, 1, 0);
                }
            }, true);
        }
    }
}
