/*
 * Drives the middle background layer: a Spine SkeletonGraphic for the scene background, plus a
 * CanvasVibration child for screen shakes. GameBackgroundEvent swaps the skeleton asset, which
 * SpineCacheData loads by scene ID through a callback. TableEvent shows the canvas with a one-shot
 * end-game animation that then loops on result, and hides the canvas on init. RecordEvent hides
 * the canvas when a replay starts, and TimeScaleEvent sets the skeleton speed. VibrationEvent
 * reaches the vibration component only while the local vibration setting is on.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 游戏背景中层 Spine Canvas 控制器。
    /// 负责管理 SkeletonGraphic 的动画播放、背景资源加载及震动效果等功能。
    /// </summary>
    public class CanvasGameBackgroundMiddle : global::BaseUIController,
        Utility.Event.IEventListener<VibrationEvent>,
        Utility.Event.IEventBase,
        Utility.Event.IEventListener<TimeScaleEvent>,
        Utility.Event.IEventListener<GameBackgroundEvent>,
        Utility.Event.IEventListener<TableEvent>,
        Utility.Event.IEventListener<RecordEvent>
    {
        /// <summary>
        /// 场景物件查找用的名称
        /// </summary>
        private const string SPINE_BG_KEY = "spine_bg";
        /// <summary>
        /// This object name locates the CanvasVibration component, not a Spine object.
        /// </summary>
        private const string CANVAS_VIBRATION_KEY = "img_Background";

        /// <summary>
        /// 结算画面背景动画名称
        /// </summary>
        private const string ANIM_END_GAME_START = "end_game_start_middle";
        private const string ANIM_END_GAME_LOOP = "end_game_loop_middle";

        /// <summary>
        /// Spine 背景动画播放组件
        /// </summary>
        Spine.Unity.SkeletonGraphic _spineBg;

        /// <summary>
        /// 游戏震动效果组件
        /// </summary>
        CanvasVibration _canvasVibration;

        /// <summary>
        /// 根据桌面事件类型播放对应背景动画，支持结算画面与初始化两种状态。
        /// </summary>
        /// <param name="events">桌面事件数据，包含事件类型 TableResult 或 TableInit</param>
        public void OnEventTrigger(TableEvent events)
        {
            switch (events.Type)
            {
                case TableEventType.TableResult:
                    // During the tutorial, a result leaves the canvas in its current state.
                    if (Singleton.Singleton<TutorialData>.Inst.IsTutorial)
                    {
                        return;
                    }
                    ShowCanvas();
                    // The start animation plays once on track 0, and its Complete handler switches
                    // to the loop, which repeats until the track is replaced. Both animations are
                    // looked up in whichever background skeleton is currently loaded.
                    _spineBg.AnimationState.SetAnimation(0, ANIM_END_GAME_START, false).Complete += (v) => {
                        _spineBg.AnimationState.SetAnimation(0, ANIM_END_GAME_LOOP, true);
                    };
                    break;
                case TableEventType.TableInit:
                    HideCanvas();
                    break;
            }
        }
        /// <summary>
        /// 监听录像事件，当回放开始时隐藏本 Canvas，避免新手引导场景层的 spine_bg 残影蒙住内容。
        /// </summary>
        /// <param name="events">录像事件数据，包含事件类型 StartReplayRecord</param>
        public void OnEventTrigger(RecordEvent events)
        {
            switch (events.Type)
            {
                case RecordEventType.StartReplayRecord:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// 根据游戏背景事件类型加载对应场景背景，支持停止与开始两种状态。
        /// </summary>
        /// <param name="events">游戏背景事件数据，包含事件类型 StopBackground、StartBackground，以及对应场景 ID</param>
        public void OnEventTrigger(GameBackgroundEvent events)
        {
            // Background events that arrive before InitializeUI has found the skeleton are
            // ignored.
            if (_spineBg == null) return;
            switch (events.Type)
            {
                case GameBackgroundEventType.StopBackground:
                    // Stop loads a background only when a nonzero scene ID is given; ID 0 keeps
                    // the current one.
                    if (events.SceneID != 0)
                    {
                        var classData = Singleton.Singleton<SceneTable>.Inst.FindDataByID(events.SceneID);
                        if (classData == null)
                        {
                            UnityEngine.Debug.LogError($"[CanvasGameBackgroundMiddle] SceneTable 查無 SceneID={events.SceneID}，略過載入背景(StopBackground)");
                            break;
                        }

                        // The asset is applied inside the callback, so it may land after later
                        // events. A null result keeps the previous asset, while a loaded one is
                        // assigned and the skeleton rebuilt with Initialize(true).
                        Singleton.Singleton<SpineCacheData>.Inst.LoadData(classData.BACKGROUND_ID, (bgData) => {
                            if (bgData == null)
                            {
                                UnityEngine.Debug.LogError($"[CanvasGameBackgroundMiddle] Spine 載入失敗 SceneID={events.SceneID} key={classData.BACKGROUND_ID}，維持上一場背景(StopBackground)");
                                return;
                            }
                            _spineBg.skeletonDataAsset = bgData;
                            _spineBg.Initialize(true);
                        });
                    }
                    break;
                case GameBackgroundEventType.StartBackground:
                    // Start looks up any ID, including 0, and skips without logging when no table
                    // row is found.
                    var data = Singleton.Singleton<SceneTable>.Inst.FindDataByID(events.SceneID);
                    if (data != null)
                    {
                        Singleton.Singleton<SpineCacheData>.Inst.LoadData(data.BACKGROUND_ID, (bgData) => {
                            if (bgData == null)
                            {
                                UnityEngine.Debug.LogError($"[CanvasGameBackgroundMiddle] Spine 載入失敗 SceneID={events.SceneID} key={data.BACKGROUND_ID}，維持上一場背景(StartBackground)");
                                return;
                            }
                            _spineBg.skeletonDataAsset = bgData;
                            _spineBg.Initialize(true);
                        });
                    }
                    break;
            }
        }

        /// <summary>
        /// 根据时间缩放事件设置背景 Spine 动画的播放速度。
        /// </summary>
        /// <param name="events">时间缩放事件数据</param>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.SetTimeScale:
                case TimeScaleEventType.ForceSetTimeScale:
                    // The speed goes straight onto the skeleton component and is not stored here.
                    _spineBg.timeScale = events.TimeScale;
                    break;
            }
        }

        /// <summary>
        /// 根据震动事件类型触发对应震动效果，包括轻度震动、中度震动、短促震动等，支持角色受击等场景。
        /// </summary>
        /// <param name="events">震动事件数据，包含事件类型 DoVibration、PopVibration、ShortVibration、StartHurtVibration 以及震动时间和强度等参数</param>
        public void OnEventTrigger(VibrationEvent events)
        {
            // The setting is read on every event, so toggling vibration takes effect on the next
            // shake.
            if (!Singleton.Singleton<LocalConfig>.Inst.GetData().Vibration)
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
                case VibrationEventType.StartHurtVibration:
                    // Hurt shakes pass the ultimate and critical flags instead of a time and size.
                    _canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    break;
            }
        }

        /// <summary>
        /// 初始化 Canvas，继承父类初始化逻辑。
        /// </summary>
        /// <param name="args">初始化参数</param>
        public override void Initialize(global::InitializeArgs args)
        {
            // Only forwards to the base class.
            base.Initialize(args);
        }

        /// <summary>
        /// 初始化 UI 元件，取得 Spine 動畫與震動控制器的參照。
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _spineBg = Utilities.Select(RootTransformCache, base.transform, SPINE_BG_KEY).GetComponent<Spine.Unity.SkeletonGraphic>();
            _canvasVibration = Utilities.Select(RootTransformCache, base.transform, CANVAS_VIBRATION_KEY).GetComponent<CanvasVibration>();
            // The vibration component's own InitializeUI runs here, right after the component is
            // found.
            _canvasVibration.InitializeUI();
        }

        /// <summary>
        /// 註冊事件監聽器，訂閱震動、時間縮放、遊戲背景、桌面及錄像事件。
        /// </summary>
        protected override void RegisterEvent()
        {
            // The same five event types are removed in UnregisterEvent.
            base.RegisterEvent();
            Utility.Event.EventMGR.Subscribe<VibrationEvent>(this);
            Utility.Event.EventMGR.Subscribe<TimeScaleEvent>(this);
            Utility.Event.EventMGR.Subscribe<GameBackgroundEvent>(this);
            Utility.Event.EventMGR.Subscribe<TableEvent>(this);
            Utility.Event.EventMGR.Subscribe<RecordEvent>(this);
        }

        /// <summary>
        /// 取消註冊事件監聽器，解除所有已訂閱的事件。
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<VibrationEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<TimeScaleEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<GameBackgroundEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<TableEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<RecordEvent>(this);
        }
    }
}
