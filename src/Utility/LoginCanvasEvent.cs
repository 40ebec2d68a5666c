/*
 * LoginCanvasController keeps the login canvas hidden and non-interactive until a LoginCanvasEvent
 * shows it. On InitializeUI it subscribes to those events and starts a coroutine that requests the
 * character data and item sprite atlas from Addressables, storing each in ResourceService and
 * reporting login progress as loads finish. LoginCanvasEvent is the notification that switches the
 * canvas, and the two key classes hold Addressables addresses for login canvases and static data.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using UnityEngine.Networking;
using Utility.Event;
using Login;
using UnityEngine.AddressableAssets;
using UnityEngine.U2D;

namespace Utility
{
    public class LoginCanvasController : MonoBehaviour, IEventListener<LoginCanvasEvent>
    {
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Divisor for progress: one finished load reports 0.5 and both report 1.0; a failed load
        /// never counts, so progress then stays below 1.
        /// </summary>
        private const int LoadAssetCount = 2; // 2 = CharacterObject + ItemSpriteAtlas
        private int _staticDataFinishLoad;

        private void OnDestroy()
        {
            EventMGR.UnSubscribe<LoginCanvasEvent>(this);
        }

        public void OnEventTrigger(LoginCanvasEvent events)
        {
            switch (events.Type)
            {
                case LoginCanvasEventType.HideCanvas:
                    HideCanvas();
                    break;
                case LoginCanvasEventType.ShowCanvas:
                    ShowCanvas();
                    break;
            }
        }

        public UniTask InitializeUI()
        {
            // This is a global Unity setting raised for the loads that follow and is not restored
            // here.
            Application.backgroundLoadingPriority = ThreadPriority.High;
            EventMGR.Subscribe(this);
            _canvasGroup = GetComponent<CanvasGroup>();
            // The canvas starts invisible and ignores input; ShowCanvas is what reveals it.
            _canvasGroup.alpha = 0;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
            _staticDataFinishLoad = 0;
            LaunchProgress.Report(LaunchPhase.Login, 0f);
            // Returns a completed task at once; the loads continue in the coroutine, and callers
            // awaiting this task do not wait for them.
            StartCoroutine(LoadAsset(() => LaunchEvent.Trigger(LaunchEventType.StartLoadLobbyAddressable)));
            return UniTask.CompletedTask;
        }
        
        private void HideCanvas()
        {
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
            // Hiding deactivates the object but leaves alpha as it was; ShowCanvas sets it back to
            // 1 anyway.
            gameObject.SetActive(false);
        }

        private void ShowCanvas()
        {
            gameObject.SetActive(true);
            _canvasGroup.alpha = 1f;
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable = true;
        }
        
        #region LoadAsset

        private IEnumerator LoadAsset(Action cb)
        {
            // Each load is only requested here; the coroutine yields one frame after each request
            // and then invokes cb without waiting on the success or failure callbacks.
            AddressablesManager.LoadAsset<CharacterObject>(StaticDataKey.CharacterObject,
                (_, asset) =>
                {
                    // Progress is reported before the asset is stored in ResourceService.
                    UpdateLoadProgress();
                    ResourceService.Inst.CharacterObject = asset;
                },
                OnLoadAssetFailed);
            yield return null;

            AddressablesManager.LoadAsset<SpriteAtlas>(StaticDataKey.ItemSpriteAtlas,
                (_, asset) =>
                {
                    UpdateLoadProgress();
                    ResourceService.Inst.spriteAtlas_Item = asset;
                },
                OnLoadAssetFailed);
            yield return null;

            cb.Invoke();
        }

        private void OnLoadAssetFailed(string key)
        {
            // Failures are only logged; the coroutine still goes on to invoke cb.
            Debug.LogError("[LoginCanvasController] 靜態資源載入失敗：" + key);
        }

        private void UpdateLoadProgress()
        {
            _staticDataFinishLoad++;
            LaunchProgress.Report(LaunchPhase.Login, _staticDataFinishLoad / (float)LoadAssetCount);
        }

        #endregion
    }

    public struct LoginCanvasEvent
    {
        public LoginCanvasEventType Type;

        /// <summary>
        /// A single static instance is reused for every trigger, with only Type overwritten.
        /// </summary>
        private static LoginCanvasEvent _event;

        public static void Trigger(LoginCanvasEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }

    public class LoginCanvasKey
    {
        /// <summary>
        /// Addressables addresses of the login-flow canvas prefabs.
        /// </summary>
        public const string LoginBackground = "Cav_LoginBackground.prefab";
        public const string TouchToStart = "Cav_TouchToStart.prefab";
        public const string Login = "Cav_Login.prefab";
        public const string LoginSelect = "Cav_LoginSelect.prefab";
        public const string AccountLogin = "Cav_AccountLogin.prefab";
        public const string Register = "Cav_Register.prefab";
        public const string ForgotPassword = "Cav_ForgotPassword.prefab";
        public const string Logo = "Cav_Logo.prefab";
        public const string GuestLogin = "Cav_GuestLogin.prefab";
        public const string PrivacyPolicy = "LoginCav_PrivacyPolicy.prefab";
        public const string TermsOfService = "Cav_LoginTermsOfService.prefab";
    }

    public class StaticDataKey
    {
        /// <summary>
        /// Addresses of static data assets; this file loads only CharacterObject and
        /// ItemSpriteAtlas.
        /// </summary>
        public const string GachaObject = "GachaObject.asset";
        public const string CharacterObject = "CharacterObject.asset";
        public const string ItemSpriteAtlas = "ItemSpriteAtlas.spriteatlas";
        public const string RankAtlas = "RankAtlas.spriteatlas";
        public const string ScoreAtlas = "ScoreAtlas.spriteatlas";
    }
}
