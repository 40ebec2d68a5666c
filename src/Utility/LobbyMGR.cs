/*
 * Starts the lobby when launch reaches the lobby-loading step. It listens for LaunchEvent through
 * the subscribe and unsubscribe hooks of the base controller. When the StartLoadLobbyAddressable
 * type arrives, it resets the auth loading bar and size text to zero, then asks actorScript to
 * build its UI. On destroy it releases lobbyHandle if the handle is valid.
 */
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;
using Utility.Event;
using Cysharp.Threading.Tasks;

using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

using Lobby;

namespace Utility
{
    /// <summary>
    /// Lobby 的入口：提供 lobby prefab 的 async 載入。
    /// </summary>
    public class LobbyMGR : BaseUIController,
        IEventListener<LaunchEvent>
    {
        public LobbyCanvasController actorScript;

        // 生命週期管理
        private AsyncOperationHandle<GameObject> lobbyHandle;

        // 常數定義
        public const string LOBBY_PREFAB = "Lobby.prefab";

        public void OnEventTrigger(LaunchEvent events)
        {
            if (events.Type == LaunchEventType.StartLoadLobbyAddressable)
            {
                // Both resets run before any loading starts, so the bar begins at 0 and the size
                // text at "0".
                AuthLoadingEvent.Trigger(AuthLoadingEventType.SetProgressbar, 0f, null, false);
                AuthLoadingEvent.Trigger(AuthLoadingEventType.SetLoadingSize, 0f, "0", false);
                // CloneLobby is not awaited. The handler returns at once while InitializeUI runs,
                // and failures are logged inside CloneLobby instead of reaching the event sender.
                CloneLobby();
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LaunchEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LaunchEvent>(this);
        }

        private async UniTask CloneLobby()
        {
            try
            {
                // With no actorScript assigned, the call does nothing and logs nothing.
                if (actorScript != null)
                {
                    await actorScript.InitializeUI();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"載入 Lobby 失敗: {ex.Message}");
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // IsValid is false for a default handle, so Release runs only once a handle has been
            // set.
            if (lobbyHandle.IsValid())
            {
                Addressables.Release(lobbyHandle);
            }
        }
    }
}
