/*
 * Drives the top layer of the battle background, made of two Spine skeletons for the background
 * and its items plus a third for the game-start effect, together with canvas vibration. Background
 * events load a scene's Spine data through SpineCacheData and then set day or night loop
 * animations. The game-start effect needs two signals that can arrive in either order: the start
 * scene's Spine data finishing its asynchronous load (armed) and a PlayGameStartEffect event
 * (requested). Whichever comes second plays the effect. Time-scale events retime all three
 * skeletons, vibration events go to CanvasVibration, and a PowerfulStrike skill shakes the items.
 */
using System;
using Spine;
using Utility.Singleton;
using Spine.Unity;
using Utility.Event;
using Utility.Other;
using AnimationState = Spine.AnimationState;

namespace Utility
{
    public class CanvasGameBackgroundTop : BaseUIController, IEventListener<VibrationEvent>, IEventListener<TimeScaleEvent>, IEventListener<GameBackgroundEvent>, IEventListener<CharacterSkillEvent>
    {
        private const string SPINE_BG_KEY = "spine_bg";

        private const string SPINE_ITEM_KEY = "spine_item";

        private const string CANVAS_VIBRATION_KEY = "img_Background";

        private const string ANIM_START_TOP_01 = "start_top_01";

        private const string ANIM_START_TOP_02 = "start_top_02";

        private const string ANIM_OBJECT_SHAKE_TOP = "object_shake__top_01";

        private const string ANIM_LOOP_TOP_FORMAT = "loop_top_0{0}";

        private const string ANIM_LOOP_TOP_ITEM_FORMAT = "loop_top_0{0}_item";

        private const int HOUR_MORNING_START = 6;

        private const int HOUR_EVENING_START = 14;

        private const int TYPE_INDEX_DAY = 1;

        private const int TYPE_INDEX_NIGHT = 2;

        private const int TUTORIAL_TYPE_INDEX = 1;

        private SkeletonGraphic _spineBg;

        private SkeletonGraphic _spineItem;

        private SkeletonGraphic _spineGameStart;

        private CanvasVibration _canvasVibration;

        /// <summary>
        /// Chosen per scene from GAMESTART_EFFECT; an empty string means the scene has no start
        /// effect.
        /// </summary>
        private string _gameStartAnimation = ANIM_START_TOP_01;

        /// <summary>
        /// 1 for day and 2 for night. The PowerfulStrike handler reads it again to restore the
        /// matching item loop after the shake.
        /// </summary>
        private int _typeIndex;

        // 收到 StartBackground 事件但 Spine 尚未 ready 時暫存，避免 CacheData 逾時丟失播放
        private bool _gameStartArmed;

        /// <summary>
        /// Set by PlayGameStartEffect; TryPlayGameStartEffect plays only when this flag and
        /// _gameStartArmed are both true.
        /// </summary>
        private bool _gameStartRequested;

        public void OnEventTrigger(GameBackgroundEvent events)
        {
            // The skeletons are resolved in InitializeUI, so background events that arrive before
            // it are dropped.
            if (_spineBg == null)
            {
                return;
            }

            switch (events.Type)
            {
                case GameBackgroundEventType.ShowTopBackground:
                    ShowCanvas();
                    break;
                case GameBackgroundEventType.HideTopBackground:
                
                    HideCanvas();
                    break;
                
                case GameBackgroundEventType.StopBackground:
                    ShowCanvas();

                    // SceneID 0 only shows the canvas and keeps the current background.
                    if (events.SceneID != 0)
                    {
                        SceneClass newTClass = SceneTable.Inst.FindDataByID(events.SceneID);

                        if (newTClass == null)
                        {
                            UnityEngine.Debug.LogError($"[CanvasGameBackgroundTop] SceneTable 查無 SceneID={events.SceneID}，略過載入背景(StopBackground)");
                            break;
                        }

                        SpineCacheData.Inst.LoadData(newTClass.BACKGROUND_ID, delegate(SkeletonDataAsset bgData)
                        {
                            if (bgData == null)
                            {
                                // 載入失敗時維持上一場背景
                                UnityEngine.Debug.LogError($"[CanvasGameBackgroundTop] Spine 載入失敗 SceneID={events.SceneID} key={newTClass.BACKGROUND_ID}，維持上一場背景(StopBackground)");
                                return;
                            }
                            
                            // The background and item skeletons share one data asset and differ
                            // only in the loop animation set on them.
                            _spineBg.skeletonDataAsset = bgData;
                            _spineBg.Initialize(true);

                            _spineItem.skeletonDataAsset = bgData;
                            _spineItem.Initialize(true);

                            // The event's SceneID is passed on because ResolveTypeIndex forces day
                            // during the tutorial unless the ID is 1.
                            TimeSetLoopBackground(newTClass.ANIMATION_STATE, events.SceneID);
                        }, true);
                    }
                    break;
                
                case GameBackgroundEventType.StartBackground:
                    ShowCanvas();
                    
                    // 先換下一場背景，攻擊+移動模式才能預先顯示
                    _gameStartArmed = false;
                    // Both flags are cleared before the load, so a request or arming left from an
                    // earlier round cannot fire. A PlayGameStartEffect sent before this event is
                    // dropped.
                    _gameStartRequested = false;
                    SceneClass startSceneData = SceneTable.Inst.FindDataByID(events.SceneID);

                    if (startSceneData != null)
                    {
                        SpineCacheData.Inst.LoadData(startSceneData.BACKGROUND_ID, delegate(SkeletonDataAsset bgData)
                        {
                            // When loading fails, the previous skeleton data stays, but the branch
                            // below still sets the loops and may arm the start effect on it.
                            if (bgData != null)
                            {
                                _spineBg.skeletonDataAsset = bgData;
                                _spineBg.Initialize(true);

                                _spineItem.skeletonDataAsset = bgData;
                                _spineItem.Initialize(true);
                                
                                _spineGameStart.skeletonDataAsset = bgData;
                                _spineGameStart.Initialize(true);
                            }
                            else
                            {
                                UnityEngine.Debug.LogError($"[CanvasGameBackgroundTop] Spine 載入失敗 SceneID={events.SceneID} key={startSceneData.BACKGROUND_ID}，維持上一場背景(StartBackground)");
                            }
                        
                        
                            if (CacheData.Inst.TutorialPart2Status > 0)
                            {
                                // Tutorial part 2 passes sceneID 0, which makes ResolveTypeIndex
                                // choose day during the tutorial. Neither this branch nor the
                                // reconnect branch arms the start effect.
                                TimeSetLoopBackground(startSceneData.ANIMATION_STATE, 0);
                            }
                            else if (CacheData.Inst.ReconnectInfo.Reconnect)
                            {
                                TimeSetLoopBackground(startSceneData.ANIMATION_STATE);
                            }
                            else
                            {
                                // Each of the two known effect names selects one start animation,
                                // and any other value disables the effect.
                                switch (startSceneData.GAMESTART_EFFECT)
                                {
                                    case "實戰模擬":
                                        _gameStartAnimation = ANIM_START_TOP_01;
                                        break;
                                    case "電子掃描":
                                        _gameStartAnimation = ANIM_START_TOP_02;
                                        break;
                                    default:
                                        _gameStartAnimation = "";
                                        break;
                                }
                                
                                TimeSetLoopBackground(startSceneData.ANIMATION_STATE);
                                
                                // Spine 載入是非同步，可能比 CacheData 逾時晚到；改由 _gameStartArmed 追蹤
                                _gameStartArmed = true;
                                TryPlayGameStartEffect();
                            }
                        }, true);
                    }
                    else
                    {
                        // A scene ID missing from the table keeps the current skeleton data and
                        // picks the loop by time of day.
                        TimeSetLoopBackground();
                    }
                    break;
                
                case GameBackgroundEventType.PlayGameStartEffect:
                    // 等下一場 Spine 與倒數時間到後，才由 TryPlayGameStartEffect 播放
                    _gameStartRequested = true;
                    TryPlayGameStartEffect();
                    break;
            }
        }

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.BattleTimeScale:
                case TimeScaleEventType.TimeScale:
                    // Both battle and general time-scale changes apply to all three skeletons.
                    _spineBg.timeScale = events.TimeScale;
                    _spineItem.timeScale = events.TimeScale;
                    _spineGameStart.timeScale = events.TimeScale;
                    break;
            }
        }

        public void OnEventTrigger(VibrationEvent events)
        {
            // With vibration turned off in the local config, every vibration event is ignored.
            if (!LocalConfig.Inst.GetData().Vibration)
            {
                return;
            }

            switch (events.Type)
            {
                case VibrationEventType.DoVibration:
                    _canvasVibration.DoVibration(events.Time, events.Size);
                    break;
                
                case VibrationEventType.PopVibration:
                    _canvasVibration.PopVibration(events.Time, events.Size);
                    break;
                
                case VibrationEventType.ShortVibration:
                    _canvasVibration.ShortVibration();
                    break;

                case VibrationEventType.CharcterLoadingComplete:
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
            if (events.Type == CharacterSkillEventType.PowerfulStrike && !TutorialData.Inst.IsTutorial)
            {
                // Outside the tutorial, the items play the shake once. When it completes they go
                // back to the looping item animation for the _typeIndex current at that moment.
                _spineItem.AnimationState.SetAnimation(0, ANIM_OBJECT_SHAKE_TOP, false).Complete += delegate(TrackEntry _)
                {
                    string text = string.Format(ANIM_LOOP_TOP_ITEM_FORMAT, _typeIndex);
                    _spineItem.AnimationState.SetAnimation(0, text, true);
                };
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Child nodes are found by key under the cached root. These lookups must run before
            // any event handler uses the skeletons or the vibration component.
            _spineBg = Utility.Other.Utilities.Select(RootTransformCache, this.transform, SPINE_BG_KEY).GetComponent<SkeletonGraphic>();
            _spineItem = Utility.Other.Utilities.Select(RootTransformCache, this.transform, SPINE_ITEM_KEY).GetComponent<SkeletonGraphic>();
            _spineGameStart = Utility.Other.Utilities.Select(RootTransformCache, this.transform, "spine_gameStart").GetComponent<SkeletonGraphic>();
            _canvasVibration = Utility.Other.Utilities.Select(RootTransformCache, this.transform, CANVAS_VIBRATION_KEY).GetComponent<CanvasVibration>();
            _canvasVibration.InitializeUI();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            // Each event type is subscribed here and unsubscribed in UnregisterEvent.
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<GameBackgroundEvent>(this);
            EventMGR.Subscribe<CharacterSkillEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            
            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<GameBackgroundEvent>(this);
            EventMGR.UnSubscribe<CharacterSkillEvent>(this);
        }

        private void TryPlayGameStartEffect()
        {
            if (!_gameStartArmed || !_gameStartRequested)
            {
                return;
            }

            // Both flags are cleared before playing, so each armed/requested pair plays at most
            // once, and a scene with an empty animation still uses up the pair.
            _gameStartArmed = false;
            _gameStartRequested = false;

            if (_gameStartAnimation != "")
            {
                _spineGameStart.AnimationState.SetAnimation(0, _gameStartAnimation, false);
            }
        }

        /// <summary>
        /// With the defaults (null state, sceneID 1) the tutorial rule does not apply and the loop
        /// follows the time of day.
        /// </summary>
        private void TimeSetLoopBackground(string state = null,int sceneID = 1)
        {
            _typeIndex = ResolveTypeIndex(state, sceneID);

            // For example, index 2 selects "loop_top_02" on the background and "loop_top_02_item"
            // on the items, both looping on track 0.
            string text = string.Format(ANIM_LOOP_TOP_FORMAT, _typeIndex);
            _spineBg.AnimationState.SetAnimation(0, text, true);
            
            string item = string.Format(ANIM_LOOP_TOP_ITEM_FORMAT, _typeIndex);
            _spineItem.AnimationState.SetAnimation(0, item, true);
        }

        private int ResolveTypeIndex(string state, int sceneID)
        {
            // During the tutorial every scene ID except 1 is forced to day, whatever the state.
            if (TutorialData.Inst.IsTutorial && sceneID != 1)
            {
                return TYPE_INDEX_DAY;
            }

            switch (state)
            {
                case "強制早上":
                    return TYPE_INDEX_DAY;
                case "強制晚上":
                case "強制黃昏":
                    return TYPE_INDEX_NIGHT;
                case "依照時間":
                default:
                    // Uses the device's local clock: 13:59 gives day, while 14:00 and 05:59 give
                    // night.
                    int hour = DateTime.Now.Hour;
                    if (hour >= HOUR_MORNING_START && hour < HOUR_EVENING_START)
                    {
                        return TYPE_INDEX_DAY;
                    }

                    return TYPE_INDEX_NIGHT;
            }
        }
    }
}
