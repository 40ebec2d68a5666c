/*
 * Runs the asset stage of app launch. If the local VersionCheck flag is set, it only preloads
 * atlases that are already cached. Otherwise it runs a callback chain of steps: catalog update
 * check, download-size query, download, then atlas preload and the permission flow, which sets
 * isCompleted so that CheckAddressables can resume. Each remote step is bracketed by
 * BeginRemoteStep and EndRemoteStep, so the global ResourceManager exception handler can either
 * flag a network interruption, which the failing step later uses to prompt and retry, or end the
 * launch through TriggerLaunchFailed. Every callback and every resume after an await checks
 * _fatalLaunchErrorHandled, so nothing continues after that fatal path has started.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.Exceptions;
using System.Collections.Generic;
using UnityEngine.Networking;
using Utility.Event;
using Utility.Singleton;
using Addressable;

namespace Utility
{
    public class AddressablesService : MonoBehaviour, IEventListener<LaunchEvent>
    {
        /// <summary>
        /// Set only by PreloadAtlasesThenComplete. In the remote branch, CheckAddressables polls it
        /// each frame and does not reach the LOAD sound event until it turns true.
        /// </summary>
        private bool isCompleted = false;
        /// <summary>
        /// Automatic download retries so far, compared against MaxDownloadRetries. With the limit
        /// at 1, the first failure retries by itself and the second one goes to the prompt or the
        /// fatal path. It is reset to 0 only inside the retry action of the network prompt.
        /// </summary>
        private int _downloadRetryCount;
        /// <summary>
        /// Set once by TriggerLaunchFailed and never cleared. It makes later callbacks, retries and
        /// await resumes stop.
        /// </summary>
        private bool _fatalLaunchErrorHandled;
        /// <summary>
        /// While true, OnAddressablesException only logs. It becomes true on LaunchFinish and is
        /// set back to false by CheckAddressables.
        /// </summary>
        private bool _launchFinished;
        /// <summary>
        /// Makes a repeated LoadBGMFinish event start HotFixService at most once.
        /// </summary>
        private bool _bgmLoadHandled;

        /// <summary>下載重試上限；超過後改成失敗重啟流程（修正無上限遞迴）。</summary>
        private const int MaxDownloadRetries = 1;

        /// <summary>下載因網路中斷失敗時重試前的等待時間。</summary>
        private const int NetworkRetryDelayMs = 2000;

        /// <summary>最近一次下載結果，供 Analytics asset_download_result 回報。</summary>
        private long _lastDownloadBytes;
        /// <summary>
        /// May still be null when a failure is reported; TriggerLaunchFailed substitutes "unknown"
        /// in that case.
        /// </summary>
        private string _lastDownloadErrorCode;

        /// <summary>目錄更新 / 下載查詢 / 資源下載屬於遠端請求，網路中斷時由
        /// <see cref="OnAddressablesException"/> 露出。不屬於遠端步驟的例外一律視為致命。</summary>
        private bool _remoteStepRunning;
        /// <summary>
        /// Set by the exception handler during a remote step. Begin and End clear it, and
        /// ConsumeRemoteStepError reads it and then clears it.
        /// </summary>
        private bool _networkErrorSeen;

        private void Awake()
        {
            // Subscribing in Awake lets this component receive LaunchEvents until LaunchFinish
            // unsubscribes it.
            EventMGR.Subscribe(this);

        }
        public void OnEventTrigger(LaunchEvent events)
        {
            switch (events.Type)
            {
                case LaunchEventType.LoadBGMFinish:
                    if (_bgmLoadHandled) return;
                    _bgmLoadHandled = true;
                    LaunchEvent.Trigger(LaunchEventType.HotFixService);
                    break;
                case LaunchEventType.AddressablesService:
                    CheckAddressables();
                    break;
                case LaunchEventType.LaunchFinish:
                    _launchFinished = true;
                    EventMGR.UnSubscribe(this);
                    break;
            }
        }

        private async void CheckAddressables()
        {
            AnalyticsLoadingTracker.Start("asset");
            // The handler is installed and the config is read only after initialization finishes.
            // _launchFinished is reset so that exceptions during this run are handled again.
            await AddressablesManager.InitializeAsync(true);
            _launchFinished = false;
            // The handler is global, so from here on every ResourceManager exception, including
            // ones unrelated to this chain, reaches OnAddressablesException.
            ResourceManager.ExceptionHandler = OnAddressablesException;
            MonoSingleton<AddressableConfig>.Inst.Initialize();
            if (Singleton<LocalConfig>.Inst.GetData().VersionCheck)
            {
                // 不做任何遠端請求（目錄、下載查詢、資源下載），只預讀本機已快取的圖包。
                await AtlasPreloader.InitializeAsync();
                AnalyticsLoadingTracker.Complete("asset", true);
                await StartupPermissionFlow.RunAsync();
                SoundEvent.Trigger(SoundEventType.LOAD);
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasSound>().InitializeAddressable();
            }
            else
            {
                //目錄下載完成
                StartCatalogCheck();
                // On the fatal path isCompleted stays false, so this wait never resumes and the
                // app quits from the failure dialog.
                await UniTask.WaitUntil(() => isCompleted);
                SoundEvent.Trigger(SoundEventType.LOAD);
            }

        }
        private void StartCatalogCheck()
        {
            // Also serves as the retry target, so a retry after a catalog failure restarts from
            // the catalog check.
            BeginRemoteStep();
            Addressables.CheckForCatalogUpdates().Completed += UpdateCatalogCompleted;
        }
        private async void UpdateCatalogCompleted(AsyncOperationHandle<List<string>> checkCatalogHandle)
        {
            // A fatal error may have been handled while the check was still pending.
            if (_fatalLaunchErrorHandled) return;

            if (checkCatalogHandle.Status == AsyncOperationStatus.Succeeded)
            {
                if (checkCatalogHandle.Result.Count > 0)
                {
                    // Passing false for auto-release keeps the handle valid, so its Status can be
                    // read before it is released below.
                    AsyncOperationHandle<List<IResourceLocator>> updateCatalogHandle = Addressables.UpdateCatalogs(checkCatalogHandle.Result, false);
                    //目錄更新結束
                    await UniTask.WaitUntil(() => updateCatalogHandle.IsDone);
                    var catalogUpdated = updateCatalogHandle.Status == AsyncOperationStatus.Succeeded;
                    Addressables.Release(updateCatalogHandle);
                    // This is checked again because a fatal error can occur during the await
                    // above.
                    if (_fatalLaunchErrorHandled) return;

                    if (!catalogUpdated)
                    {
                        OnRemoteStepFailed(StartCatalogCheck);
                        return;
                    }

                    // Keys are refreshed only when at least one catalog was actually updated.
                    AddressablesManager.RefreshKeys();
                }

                // The size query runs whether or not any catalog changed.
                QueryDownloadSize();

                // This runs as soon as the size query has been started, without waiting for its
                // result.
                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasSound>().InitializeAddressable();
            }
            else
            {
                OnRemoteStepFailed(StartCatalogCheck);
            }
        }
        private void QueryDownloadSize()
        {
            BeginRemoteStep();
            AddressablesManager.GetDownloadSizeAsync
                (MonoSingleton<AddressableConfig>.Inst.AddressableKeys,
                OnAddressableDownloadFileSizeComplete,
                OnDownloadSizeFailed);
        }

        /// <summary>
        /// Retries restart from the size query, not from the catalog check.
        /// </summary>
        private void OnDownloadSizeFailed()
        {
            // GetDownloadSizeAsync 有中斷事件時也會回報失敗（須能重試）。
            OnRemoteStepFailed(QueryDownloadSize);
        }

        private void OnAddressableDownloadFileSizeComplete(long size)
        {
            // The remote flags are cleared before the fatal check, so they never stay set after
            // this callback.
            EndRemoteStep();
            if (_fatalLaunchErrorHandled) return;

            Singleton<EditLog>.Inst.Log($"DownloadFileSize : {size}");
            // Zero bytes to download means everything is cached, so the download is skipped and
            // the chain goes straight to atlas preload.
            if (size == 0)
            {
                PreloadAtlasesThenComplete().Forget();
                return;
            }

            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.DownloadTip);
            AnalyticsAssetDownloadTracker.Begin("launch", size);
            StartDownload();
        }
        private void StartDownload()
        {
            BeginRemoteStep();
            // OnDownloadFinished records the byte count and error code that the later analytics
            // calls report.
            AddressablesManager.DownloadAddressableAsset(MonoSingleton<AddressableConfig>.Inst.AddressableKeys, OnDownAddressableAssetComplete, OnDownAddressableAssetFailed, OnDownloadProgress, default, OnDownloadFinished);
        }

        private void BeginRemoteStep()
        {
            _remoteStepRunning = true;
            _networkErrorSeen = false;
        }

        private void EndRemoteStep()
        {
            _remoteStepRunning = false;
            _networkErrorSeen = false;
        }

        /// <summary>回傳最近的遠端步驟是否為網路中斷（有中斷例外，或目前無網路）。</summary>
        private bool ConsumeRemoteStepError()
        {
            // Being offline counts as a network error even if no exception was flagged during the
            // step.
            var offline = Application.internetReachability == NetworkReachability.NotReachable;
            var networkError = _networkErrorSeen || offline;
            _networkErrorSeen = false;
            return networkError;
        }

        /// <summary>遠端步驟失敗：網路中斷 → 提示後可重試；其餘 → 做失敗重啟。</summary>
        private void OnRemoteStepFailed(Action retry)
        {
            // The flag is consumed before the fatal check, so a stale value cannot carry into a
            // later step.
            var networkError = ConsumeRemoteStepError();
            if (_fatalLaunchErrorHandled) return;

            if (networkError)
            {
                // A network interruption leads to a prompt and then a retry. Any other failure
                // ends the launch.
                ShowNetworkErrorThenRetry(retry).Forget();
            }
            else
            {
                TriggerLaunchFailed();
            }
        }

        private async UniTaskVoid ShowNetworkErrorThenRetry(Action retry)
        {
            // The dialog has only an OK button, so the retry always runs unless a fatal error
            // occurred while it was open.
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowOKWindowResult(
                    LocalText("網路異常", "网络异常", "Network Error"),
                    LocalText("資源下載失敗，請確認網路連線後重試。", "资源下载失败，请确认网络连接后重试。", "Download failed. Please check your network connection and try again."),
                    LocalText("重試", "重试", "Retry"));
            if (_fatalLaunchErrorHandled) return;

            AnalyticsLoadingTracker.Retry("asset");
            retry?.Invoke();
        }

        private static bool IsRemoteProviderException(Exception exception)
        {
            // Walks the InnerException chain. For example, a wrapper exception whose inner
            // exception is a RemoteProviderException returns true.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is RemoteProviderException) return true;
            }
            return false;
        }

        /// <summary>例外鏈中任一訊息含有 CRC 即視為 CRC 錯誤。</summary>
        private static bool IsCrcError(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                // Case-insensitive substring match, so a message such as "crc mismatch" at any
                // depth counts.
                if (!string.IsNullOrEmpty(current.Message) && current.Message.IndexOf("CRC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void OnDownloadFinished(long bytes, string errorCode)
        {
            _lastDownloadBytes = bytes;
            _lastDownloadErrorCode = errorCode;
        }

        private void OnAddressablesException(AsyncOperationHandle handle, Exception exception)
        {
            // Every exception is logged, including the ones ignored below.
            Debug.LogException(exception);

            // 啟動流程結束後的例外由 UGUI 影像載入等非關鍵路徑回報，
            // 不能在玩家可操作後彈出致命框或重啟。
            if (_launchFinished) return;

            // Outside a remote step, any exception ends the launch.
            if (_remoteStepRunning)
            {
                var offline = Application.internetReachability == NetworkReachability.NotReachable;
                // These cases do not end the launch here; the failing operation's own callback
                // decides what happens next.
                if (offline || IsRemoteProviderException(exception))
                {
                    // 有網路時的 CRC 錯誤不記為網路中斷，交給下載失敗流程處理。
                    if (offline || !IsCrcError(exception)) _networkErrorSeen = true;
                    return;
                }
            }

            TriggerLaunchFailed();
        }

        private void TriggerLaunchFailed()
        {
            // Returns early if already run, so only the first failure reports analytics and shows
            // the dialog.
            if (_fatalLaunchErrorHandled) return;

            _fatalLaunchErrorHandled = true;
            AnalyticsAssetDownloadTracker.Finish(false, _lastDownloadBytes, _lastDownloadErrorCode ?? "unknown");
            AnalyticsLoadingTracker.Complete("asset", false);
            // Marks the hotfix and boot trackers as failed as well as the asset tracker.
            AnalyticsLoadingTracker.Complete("hotfix", false);
            AnalyticsLoadingTracker.Complete("boot", false);
            LaunchEvent.Trigger(LaunchEventType.LaunchFailed);
            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.HideCanvas);
            ShowUpdateRequiredThenQuit().Forget();
        }

        /// <summary>
        /// 啟動失敗時的玩家提示：依執行平台決定商店網址，訊息一律為「版本更新」/「請更新最新版本」，
        /// 無商店網址時只提示安裝最新版本後結束。
        /// </summary>
        private async UniTaskVoid ShowUpdateRequiredThenQuit()
        {
            var msgBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            var title = LocalText("版本更新", "版本更新", "Version Update");
            string storeUrl;
            // Only iOS and Android get a store URL; on any other platform the OK-only dialog is
            // shown.
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    storeUrl = Singleton<StaticData>.Inst.AppleStoreURL;
                    break;
                case RuntimePlatform.Android:
                    storeUrl = Singleton<StaticData>.Inst.GooglePlayerURL;
                    break;
                default:
                    storeUrl = string.Empty;
                    break;
            }
            if (!string.IsNullOrEmpty(storeUrl))
            {
                // Each Confirm opens the store and shows the dialog again. Any other result leaves
                // the loop and quits.
                while (true)
                {
                    var result = await msgBox.ShowSubmitWindowResult(
                        title,
                        LocalText("請更新最新版本", "请更新最新版本", "Please update to the latest version"),
                        LocalText("關閉", "关闭", "Close"), LocalText("前往", "前往", "Go to"));
                    if (result != MessageBox.BoxResult.Confirm) break;
                    Application.OpenURL(storeUrl);
                }
                Application.Quit();
            }
            else
            {
                await msgBox.ShowOKWindowResult(
                    title,
                    LocalText("請安裝最新版本", "请安装最新版本", "Please install the latest version"),
                    LocalText("關閉", "关闭", "Close"));
                Application.Quit();
            }
        }

        /// <summary>
        /// Language 1 picks the second text and 2 the third; any other value, including 0, picks
        /// the first.
        /// </summary>
        private static string LocalText(string tw, string cn, string en)
        {
            switch (Singleton<LocalConfig>.Inst.GetData().Language)
            {
                case 2: return en;
                case 1: return cn;
                default: return tw;
            }
        }

        private void OnDownAddressableAssetComplete()
        {
            EndRemoteStep();
            if (_fatalLaunchErrorHandled) return;

            // Reports success with the byte count last stored by OnDownloadFinished.
            AnalyticsAssetDownloadTracker.Finish(true, _lastDownloadBytes);
            PreloadAtlasesThenComplete().Forget();
        }

        private async UniTaskVoid PreloadAtlasesThenComplete()
        {
            await AtlasPreloader.InitializeAsync();
            AnalyticsLoadingTracker.Complete("asset", true);
            await StartupPermissionFlow.RunAsync();
            // Releases the WaitUntil in CheckAddressables.
            isCompleted = true;
        }

        private async void OnDownAddressableAssetFailed()
        {
            // The flag is read and cleared before the fatal check, the same as in
            // OnRemoteStepFailed.
            var networkError = ConsumeRemoteStepError();
            if (_fatalLaunchErrorHandled) return;

            // 網路中斷時檔案常已下載完成，清快取再重下反而是最糟的恢復方式。
            if (_downloadRetryCount < MaxDownloadRetries)
            {
                // With MaxDownloadRetries at 1, only the first failure reaches this automatic
                // retry.
                _downloadRetryCount++;
                AnalyticsAssetDownloadTracker.Retry();
                AnalyticsLoadingTracker.Retry("asset");
                if (networkError)
                {
                    // After a network failure, it waits 2000 ms and keeps the cache. Any other
                    // failure clears the whole Unity asset bundle cache before downloading again.
                    await UniTask.Delay(NetworkRetryDelayMs);
                    if (_fatalLaunchErrorHandled) return;
                }
                else
                {
                    Caching.ClearCache();
                }
                // StartDownload calls BeginRemoteStep again, so each attempt starts with cleared
                // flags.
                StartDownload();
                return;
            }

            // 重試已達上限：網路中斷 → 提示後重置重試次數再辦；其餘 → 失敗重啟。
            if (networkError)
            {
                ShowNetworkErrorThenRetry(() =>
                {
                    // Resetting the count gives one more automatic retry after the player chooses
                    // to retry.
                    _downloadRetryCount = 0;
                    AnalyticsAssetDownloadTracker.Retry();
                    StartDownload();
                }).Forget();
            }
            else
            {
                AnalyticsAssetDownloadTracker.Finish(false, _lastDownloadBytes, _lastDownloadErrorCode);
                TriggerLaunchFailed();
            }
        }
        void OnDownloadProgress(float val, string downloadSize)
        {
            // The label's second argument is always an empty string.
            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasLaunchLoading>().SetProgressbar(val);
            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasLaunchLoading>().SetLoadingSize(downloadSize, "");
        }

    }
}
