/*
 * Runs the launch phase of the top-level state machine. OnEnter subscribes to loading and launch
 * events, shows the logo, plays lobby audio and the launch canvas, and loads the Launch scene
 * additively. When that load completes it unloads the Opening scene if it came from there, then
 * records Launch as the current state. A LaunchFinish event sets the API host on config services
 * and moves on to Login, and OnExit hides the canvas and unsubscribes.
 */
using Addressable;
using Utility;
using Utility.Singleton;

namespace BaseService
{
    /// <summary>
    ///  啟動狀態
    /// </summary>
    public class LaunchState : Utility.FSM.IState,
        Utility.Event.IEventListener<CavLoadingEvent>,
        Utility.Event.IEventBase,
        Utility.Event.IEventListener<LaunchEvent>
    {
        /// <summary>
        /// FSM 狀態初始化
        /// </summary>
        public Utility.FSM.FSState State { get; set; }

        public LaunchState()
        {
            // Register has an empty body; subscriptions happen in OnEnter.
            Register();
        }
        /// <summary>
        /// FSM 進入此狀態
        /// </summary>
        /// <param name="prevState">FSM 前一個狀態</param>
        public void OnEnter(string prevState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onEnter]");
            Utility.Event.EventMGR.Subscribe<CavLoadingEvent>(this);
            Utility.Event.EventMGR.Subscribe<LaunchEvent>(this);
            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.OpenLogo);
            SoundEvent.Trigger(
                SoundEventType.Play,
                SceneType.Lobby,
                SoundStateType.Effect,
                null,
                Singleton<LocalConfig>.Inst.GetData().LobbyEffect,
                false,
                Singleton<LocalConfig>.Inst.GetData().LobbyEffectVolume);

            SoundEvent.Trigger(
                SoundEventType.Play,
                SceneType.Lobby,
                SoundStateType.Music,
                null,
                false,
                Singleton<LocalConfig>.Inst.GetData().LobbyMusic,
                0,
                Singleton<LocalConfig>.Inst.GetData().LobbyMusicVolume);
            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.ShowCanvas, 0,null,true);
            // The handle is kept in AddressableConfig. ReleaseSceneWhenSceneUnloaded ties its
            // release to unloading the scene.
            MonoSingleton<AddressableConfig>.Inst.SceneHandleLaunch = UnityEngine.AddressableAssets.Addressables.LoadSceneAsync(MonoSingleton<AddressableConfig>.Inst.Launch, UnityEngine.SceneManagement.LoadSceneMode.Additive,true, 100, UnityEngine.ResourceManagement.ResourceProviders.SceneReleaseMode.ReleaseSceneWhenSceneUnloaded);
            MonoSingleton<AddressableConfig>.Inst.SceneHandleLaunch.Completed += h =>
            {
                // NowState is read before being set to Launch, so the Opening scene is unloaded
                // only when this load came from that state. The callback does not check whether
                // the load succeeded.
                if (Singleton<CacheData>.Inst.NowState == BaseServiceState.Opening)
                {
                    UnityEngine.AddressableAssets.Addressables.UnloadSceneAsync(
                        MonoSingleton<AddressableConfig>.Inst.SceneHandleOpening);
                }

                Singleton<CacheData>.Inst.NowState = BaseServiceState.Launch;
            };
        }
        /// <summary>
        /// FSM 離開此狀態
        /// </summary>
        /// <param name="nextState">FSM 下一個狀態</param>
        public void OnExit(string nextState)
        {
            Singleton<EditLog>.Inst.Log($"[BigFSM] {GetType().Name} [onExit]");
            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.HideCanvas);
            Utility.Event.EventMGR.UnSubscribe<CavLoadingEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<LaunchEvent>(this);
        }

        public void OnUpdate() { }

        #region Event
        public void OnEventTrigger(CavLoadingEvent events)
        {
            // LoadingFinish only hides the launch canvas here; the state change waits for
            // LaunchFinish.
            if (events.Type == CavLoadingEventType.LoadingFinish)
            {
                LaunchLoadingEvent.Trigger(LaunchLoadingEventType.HideCanvas);
            }
        }
        public void OnEventTrigger(LaunchEvent events)
        {
            if (events.Type == LaunchEventType.LaunchFinish)
            {
                // The API host is set before the switch to Login, so login requests use the
                // configured domain.
                InitWebRequestAPIHost();
                State.Trigger(BaseServiceState.Login.ToString());
            }
        }
        #endregion
        private void Register() { }

        /// <summary>
        /// 隱藏讀取畫面
        /// </summary>
        private void HideLoading(UnityEngine.AsyncOperation v) { }
        
        /// <summary>
        /// 初始化 API domain 設定
        /// </summary>
        private void InitWebRequestAPIHost()
        {
            // Registration happens before the loop walks GetServiceDic. Every entry that
            // implements IConfigSetting gets the StaticData domain, and other services are
            // skipped.
            MonoSingleton<BaseServiceLocator>.Inst.Register<Utility.QuicklyLoginAPI>(null, true);

            foreach (var entry in MonoSingleton<BaseServiceLocator>.Inst.GetServiceDic())
            {
                if (entry.Value is IConfigSetting api)
                {
                    api.SetAPIHostName(Singleton<StaticData>.Inst.Domain);
                }
            }
        }
    }
}
