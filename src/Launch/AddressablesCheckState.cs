/*
 * Drives the asset stage of launch: on entry it subscribes to launch events and starts an async
 * sequence that initializes the addressables manager and config. Unless the local VersionCheck
 * flag is set, it then checks for catalog updates and waits until _isCompleted before triggering
 * the launch BGM. The catalog callback updates any changed catalogs, then asks for the download
 * size. A size of zero goes straight to atlas preloading, while a positive size shows the loading
 * canvas and downloads with progress callbacks. Atlas preloading is what sets _isCompleted; either
 * failure path moves the machine to Failed, and a LoadBGMFinish event moves it to HotFix.
 */
using System;
using System.Collections.Generic;
using Addressable;
using Cysharp.Threading.Tasks;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Launch
{
    public class AddressablesCheckState : IState, IEventListener<Utility.LaunchEvent>
    {
        /// <summary>
        /// Set only after atlases preload; OnEnterAsync polls it and is held until then. Nothing
        /// resets it to false.
        /// </summary>
        private bool _isCompleted;
        /// <summary>
        /// Filled by OnDownloadFinished and read by the finish analytics; if that callback hasn't
        /// run yet they stay 0 and null.
        /// </summary>
        private long _lastDownloadBytes;
        private string _lastDownloadErrorCode;

        public FSState State { get; set; }


        public void OnEventTrigger(Utility.LaunchEvent events)
        {
            if (events.Type == LaunchEventType.LoadBGMFinish)
            {
                State.Trigger(LaunchState.HotFix.ToString());
            }
        }


        public void OnEnter(string prevState)
        {
            // Subscribing before the async work starts means a LoadBGMFinish raised during that
            // work is received.
            EventMGR.Subscribe(this);
            OnEnterAsync().Forget();
        }

        public void OnExit(string nextState)
        {
            EventMGR.UnSubscribe(this);
        }

        public void OnUpdate()
        {
        }


        private async UniTaskVoid OnEnterAsync()
        {
            AnalyticsLoadingTracker.Start("asset");
            await AddressablesManager.InitializeAsync();

            MonoSingleton<AddressableConfig>.Inst.Initialize();


            // When set, the catalog check and download are skipped and BGM starts right after
            // initialization.
            if (Singleton<Utility.LocalConfig>.Inst.GetData().VersionCheck)
            {
                SoundEvent.Trigger(SoundEventType.LaunchBGM_01);
            }
            else
            {


                Addressables.CheckForCatalogUpdates().Completed += UpdateCatalogCompleted;
                // Polled each frame; it only completes on the success path that sets _isCompleted.
                await UniTask.WaitUntil(() => _isCompleted);

                SoundEvent.Trigger(SoundEventType.LaunchBGM_01);
            }
        }

        private void UpdateCatalogCompleted(AsyncOperationHandle<List<string>> checkCatalogHandle)
        {
            UpdateCatalogCompletedAsync(checkCatalogHandle).Forget();
        }

        private async UniTaskVoid UpdateCatalogCompletedAsync(AsyncOperationHandle<List<string>> checkCatalogHandle)
        {
            if (checkCatalogHandle.Status == AsyncOperationStatus.Succeeded)
            {
                // An empty list means no catalog changed, so the update and key refresh are
                // skipped.
                if (checkCatalogHandle.Result.Count > 0)
                {
                    await Addressables.UpdateCatalogs(checkCatalogHandle.Result, false);
                    AddressablesManager.RefreshKeys();
                }

                AddressablesManager.GetDownloadSizeAsync(MonoSingleton<AddressableConfig>.Inst.AddressableKeys,
                    OnAddressableDownloadFileSizeComplete, OnAddressableDownloadFailed);

                // Runs as soon as the size query is issued, without waiting for its result.
                MonoSingleton<BaseServiceLocator>.Inst.GetService<Utility.CanvasSound>().InitializeAddressable();
            }
            else
            {
                OnAddressableDownloadFailed();
            }
        }

        private void OnAddressableDownloadFileSizeComplete(long size)
        {
            Singleton<EditLog>.Inst.Log($"DownloadFileSize : {size}");

            // Zero means nothing to download: no canvas is shown and atlas preloading runs
            // directly.
            if (size == 0)
            {
                PreloadAtlasesThenComplete().Forget();
                return;
            }


            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.ShowCanvas);
            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.DownloadTip);


            AnalyticsAssetDownloadTracker.Begin("launch", size);

            var key = MonoSingleton<AddressableConfig>.Inst.AddressableKeys;
            AddressablesManager.DownloadAddressableAsset(key,
                OnDownAddressableAssetComplete, OnDownAddressableAssetFailed, OnDownloadProgress,
                onFinished: OnDownloadFinished);

        }

        private void OnDownloadFinished(long bytes, string errorCode)
        {
            _lastDownloadBytes = bytes;
            _lastDownloadErrorCode = errorCode;
        }

        private void OnAddressableDownloadFailed()
        {
            AnalyticsLoadingTracker.Complete("asset", false);
            State.Trigger(LaunchState.Failed.ToString());
        }

        private void OnDownAddressableAssetComplete()
        {
            AnalyticsAssetDownloadTracker.Finish(true, _lastDownloadBytes);
            PreloadAtlasesThenComplete().Forget();
        }

        private async UniTaskVoid PreloadAtlasesThenComplete()
        {
            // Atlases finish before the flag is set, so BGM waits on both the download and the
            // preload.
            await AtlasPreloader.InitializeAsync();
            AnalyticsLoadingTracker.Complete("asset", true);
            _isCompleted = true;
        }

        private void OnDownAddressableAssetFailed()
        {
            AnalyticsAssetDownloadTracker.Finish(false, _lastDownloadBytes, _lastDownloadErrorCode);
            AnalyticsLoadingTracker.Complete("asset", false);
            State.Trigger(LaunchState.Failed.ToString());
            // Only the download path shows the canvas, so only this failure hides it.
            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.HideCanvas);
        }


        private void OnDownloadProgress(float val, string downloadSize)
        {
            MonoSingleton<BaseServiceLocator>.Inst.GetService<Utility.CanvasLaunchLoading>().SetProgressbar(val);
            MonoSingleton<BaseServiceLocator>.Inst.GetService<Utility.CanvasLaunchLoading>()
                .SetLoadingSize(downloadSize);
        }
    }
}
