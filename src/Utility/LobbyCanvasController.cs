/*
 * Builds the lobby canvas. InitializeUI subscribes to lobby canvas events and hides the canvas. It
 * then finds each named layer under this transform, hands those layers to the LobbyCreate
 * singleton, and asynchronously instantiates the four default Addressable prefabs into their
 * layers. Each successful load registers its components with LobbyServiceLocator and advances
 * lobby progress; after all four tasks end, the character UI is opened, and its completion
 * triggers the game Addressable load. Show and hide requests arrive later as events, and OnDestroy
 * unsubscribes and releases every instantiation handle taken here.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Acts only on the HideCanvas and ShowCanvas event types; any other LobbyCanvasEvent type is
    /// ignored by the switch below.
    /// </summary>
    public class LobbyCanvasController : MonoBehaviour, IEventListener<LobbyCanvasEvent>
    {
        private Transform BackgroundLayer;
        private Transform OtherLayer;
        private Transform StoreLayer;
        private Transform GachaLayer;
        private Transform CharacterLayer;
        private Transform StoryLayer;
        private Transform LobbyLayer;
        private Transform FriendLayer;
        private Transform LeftLayer;
        private Transform TopLayer;
        private Transform RightLayer;
        private CanvasGroup canvasGroup;

        /// <summary>
        /// Passed to Utilities.Select on every layer lookup and cleared on destroy.
        /// </summary>
        private readonly Dictionary<string, GameObject> rootTransformCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Every instantiation handle is recorded here, including ones whose load failed, so
        /// OnDestroy can release whatever is still valid.
        /// </summary>
        private readonly List<AsyncOperationHandle<GameObject>> addressableHandles = new List<AsyncOperationHandle<GameObject>>();

        /// <summary>
        /// Expected number of LoadFinishCount calls, one per default prefab in CloneDefaultAsync,
        /// so lobby progress reaches 1 only if all four loads succeed.
        /// </summary>
        private const int LobbyDefaultCount = 4;
        /// <summary>
        /// Reset to 0 in InitializeUI so progress restarts from zero on each initialization.
        /// </summary>
        private int finishLoadCount;

        #region 生命週期

        public void OnEventTrigger(LobbyCanvasEvent events)
        {
            switch (events.Type)
            {
                case LobbyCanvasEventType.HideCanvas:
                    HideCanvas();
                    break;
                case LobbyCanvasEventType.ShowCanvas:
                    ShowCanvas();
                    break;
            }
        }
        
        private void OnDestroy()
        {
            EventMGR.UnSubscribe(this);
            
            // The IsValid check skips handles that are no longer valid, so Release is only called
            // on live handles.
            foreach (var handle in addressableHandles)
            {
                if (handle.IsValid())
                    Addressables.Release(handle);
            }
            addressableHandles.Clear();
            
            rootTransformCache.Clear();
        }

        // 初始化背景及大廳 UI
        public async UniTask InitializeUI()
        {
            EventMGR.Subscribe(this);
            
            // The canvas starts invisible and ignores input until a ShowCanvas event arrives.
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            
            finishLoadCount = 0;
            
            // Every layer name must exist under this transform, because each lookup result is
            // dereferenced immediately with .transform.
            BackgroundLayer = Utilities.Select(rootTransformCache, transform, "BackgroundLayer").transform;
            OtherLayer = Utilities.Select(rootTransformCache, transform, "OtherLayer").transform;
            GachaLayer = Utilities.Select(rootTransformCache, transform, "GachaLayer").transform;
            StoreLayer = Utilities.Select(rootTransformCache, transform, "StoreLayer").transform;
            CharacterLayer = Utilities.Select(rootTransformCache, transform, "CharacterLayer").transform;
            StoryLayer = Utilities.Select(rootTransformCache, transform, "StoryLayer").transform;
            LobbyLayer = Utilities.Select(rootTransformCache, transform, "LobbyLayer").transform;
            FriendLayer = Utilities.Select(rootTransformCache, transform, "FriendLayer").transform;
            LeftLayer = Utilities.Select(rootTransformCache, transform, "LeftLayer").transform;
            TopLayer = Utilities.Select(rootTransformCache, transform, "TopLayer").transform;
            RightLayer = Utilities.Select(rootTransformCache, transform, "RightLayer").transform;
            
            // Must run after the lookups so that LobbyCreate receives the resolved layers;
            // BackgroundLayer is not handed over and is used here only for the background prefab.
            InitializeLayer();
            
            await CloneDefaultAsync();
        }

        #endregion

        #region 初始化相關

        private void InitializeLayer()
        {
            Singleton<LobbyCreate>.Inst.OtherLayer = OtherLayer;
            Singleton<LobbyCreate>.Inst.TopLayer = TopLayer;
            Singleton<LobbyCreate>.Inst.RightLayer = RightLayer;
            Singleton<LobbyCreate>.Inst.LeftLayer = LeftLayer;
            Singleton<LobbyCreate>.Inst.FriendLayer = FriendLayer;
            Singleton<LobbyCreate>.Inst.GachaLayer = GachaLayer;
            Singleton<LobbyCreate>.Inst.StoreLayer = StoreLayer;
            Singleton<LobbyCreate>.Inst.CharacterLayer = CharacterLayer;
            Singleton<LobbyCreate>.Inst.StoryLayer = StoryLayer;
            Singleton<LobbyCreate>.Inst.LobbyLayer = LobbyLayer;
        }

        #endregion

        #region 顯示/刪除

        private void HideCanvas()
        {
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            // Hiding also asks the background to reset, and the GameObject is deactivated last;
            // ShowCanvas reactivates it before restoring alpha and input.
            BackgroundEvent.Trigger(BackgroundEventType.ResetBackground);
            gameObject.SetActive(false);
        }
        private void ShowCanvas()
        {
            gameObject.SetActive(true);
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        #endregion

        #region 克隆預設組件

        // 用 InstantiateAsync 非同步克隆多個預製組件
        private async UniTask CloneDefaultAsync()
        {
            // All four loads start at once; each callback registers that prefab's components and
            // then counts one finished load.
            var tasks = new List<UniTask>
            {
                InstantiateAndRegister(LobbyCanvasKey.Background, BackgroundLayer, () =>
                {
                    LobbyServiceLocator.Inst.RegisterMono<CanvasBackground>();
                    LoadFinishCount();
                }),
                InstantiateAndRegister(LobbyCanvasKey.UserInformation, TopLayer, () =>
                {
                    LobbyServiceLocator.Inst.RegisterMono<CanvasUserInformation>();
                    LoadFinishCount();
                }),
                InstantiateAndRegister(LobbyCanvasKey.UserWallet, TopLayer, () =>
                {
                    LobbyServiceLocator.Inst.RegisterMono<CanvasUserWallet>();
                    LoadFinishCount();
                }),
                InstantiateAndRegister(LobbyCanvasKey.Lobby, LobbyLayer, () =>
                {
                    // The lobby prefab registers three components, but it still counts as only one
                    // load.
                    LobbyServiceLocator.Inst.RegisterMono<CanvasLobby>();
                    LobbyServiceLocator.Inst.RegisterMono<CanvasRedPoint>();
                    LobbyServiceLocator.Inst.RegisterMono<CanvasDailyMissionProgress>();
                    LoadFinishCount();
                }),
            };

            // InstantiateAndRegister catches its own errors, so WhenAll completes even when a load
            // fails, and the character UI still opens.
            await UniTask.WhenAll(tasks);
            
            Singleton<UICreationService>.Inst.OpenCharacter(() =>
            {
                LaunchEvent.Trigger(LaunchEventType.StartLoadGameAddressable);
            }, (v)=>{
                LaunchProgress.Report(LaunchPhase.Character, v/10);
            });
        }
                
        private async UniTask InstantiateAndRegister(string key, Transform parent, System.Action onCompleted)
        {
            try
            {
                // The handle is stored before awaiting, so OnDestroy can release it even if this
                // await never resumes.
                var handle = Addressables.InstantiateAsync(key, parent, false, true);
                addressableHandles.Add(handle);
                await handle.Task;
                // A failed status is turned into an exception, using the key as the message when
                // none is given; the catch below then skips onCompleted, so that prefab adds no
                // progress.
                if (handle.Status != AsyncOperationStatus.Succeeded)
                    throw handle.OperationException ?? new System.Exception(key);
                onCompleted?.Invoke();
            }
            catch (System.Exception e)
            {
                // The error is only logged and not rethrown, so one failed prefab does not stop
                // the others.
                Debug.LogError($"載入 {key} 失敗: {e.Message}");
            }
        }

        // 每完成一個資源載入時計數，並回報進度
        private void LoadFinishCount()
        {
            finishLoadCount++;
            // The float cast avoids integer division: after the first load, 1 / 4f reports 0.25,
            // whereas 1 / 4 would report 0.
            LaunchProgress.Report(LaunchPhase.Lobby, finishLoadCount / (float)LobbyDefaultCount);
        }
        #endregion
    }
}
