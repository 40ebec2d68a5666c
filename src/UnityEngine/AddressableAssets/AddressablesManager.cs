/*
 * Wraps Addressables in static calls that share two maps. Handles keeps one successful load handle
 * per key, so ReleaseAsset can release it by key. Keys caches the string keys of the loaded
 * locators, which ContainsKey checks. InitializeAsync fills Keys and RefreshKeys refills it. Size
 * queries and the dependency download release their own handles once done.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// The project's front to Addressables: one load handle per key (released by key), the set of
    /// known keys, and the launch download.
    /// </summary>
    public static class AddressablesManager
    {
        /// <summary>
        /// A second successful load of the same key overwrites the stored handle, so ReleaseAsset
        /// releases only the newest one.
        /// </summary>
        private static readonly Dictionary<string, AsyncOperationHandle> Handles = new Dictionary<string, AsyncOperationHandle>();
        private static readonly HashSet<string> Keys = new HashSet<string>();

        public static async UniTask InitializeAsync(bool autoReleaseHandle = false)
        {
            var handle = Addressables.InitializeAsync(autoReleaseHandle);
            await handle;
            // Until this runs, Keys is empty and ContainsKey returns false for every key.
            RefreshKeys();
        }

        /// <summary>Re-reads the keys of every loaded catalog.</summary>
        public static void RefreshKeys()
        {
            Keys.Clear();
            foreach (var locator in Addressables.ResourceLocators)
            {
                foreach (var key in locator.Keys)
                {
                    // Keys that are not strings are skipped, so only text addresses count as
                    // known.
                    if (key is string text)
                        Keys.Add(text);
                }
            }
        }

        public static bool ContainsKey(string key)
        {
            // Null and empty keys are reported as unknown without a lookup.
            return !string.IsNullOrEmpty(key) && Keys.Contains(key);
        }

        public static void LoadAsset<T>(string key, Action<string, T> onLoaded, Action<string> onFailed)
        {
            var handle = Addressables.LoadAssetAsync<T>(key);
            handle.Completed += h =>
            {
                if (h.Status == AsyncOperationStatus.Succeeded)
                {
                    // Only a successful handle is stored; after a failure only onFailed runs.
                    Handles[key] = h;
                    onLoaded?.Invoke(key, h.Result);
                }
                else
                {
                    onFailed?.Invoke(key);
                }
            };
        }

        public static async UniTask<OperationResult<T>> LoadAssetAsync<T>(string key)
        {
            var handle = Addressables.LoadAssetAsync<T>(key);
            await handle;
            if (handle.Status != AsyncOperationStatus.Succeeded)
                return new OperationResult<T>(false, default);
            Handles[key] = handle;
            return new OperationResult<T>(true, handle.Result);
        }

        public static void ReleaseAsset(string key)
        {
            // Removing the entry first makes a second release of the same key do nothing; an
            // invalid handle leaves the map without being released.
            if (key != null && Handles.Remove(key, out var handle) && handle.IsValid())
                Addressables.Release(handle);
        }

        /// <summary>Instantiates a known key at once; null for an unknown key.</summary>
        public static GameObject InstantiateCachedSync(string key, Transform parent)
        {
            if (!ContainsKey(key))
                return null;
            // Blocks until the instance exists. Its handle is not added to Handles, so
            // ReleaseAsset does not touch it.
            return Addressables.InstantiateAsync(key, parent).WaitForCompletion();
        }

        public static void GetDownloadSizeAsync(IEnumerable<string> keys, Action<long> onComplete, Action onFailed)
        {
            var handle = Addressables.GetDownloadSizeAsync(keys);
            handle.Completed += h =>
            {
                if (h.Status == AsyncOperationStatus.Succeeded)
                    onComplete?.Invoke(h.Result);
                else
                    onFailed?.Invoke();
                // Released after the callbacks run, so this handle is never kept.
                Addressables.Release(h);
            };
        }

        /// <summary>
        /// Downloads the keys' dependencies, reporting progress as (0..1, "downloaded/total MB"),
        /// then the bytes and error code, then success or failure.
        /// </summary>
        public static async void DownloadAddressableAsset(IEnumerable<string> keys, Action onComplete, Action onFailed,
            Action<float, string> onProgress, CancellationToken cancellationToken = default, Action<long, string> onFinished = null)
        {
            var handle = Addressables.DownloadDependenciesAsync(keys, Addressables.MergeMode.Union);
            // Polls once per frame. A cancel ends the loop without waiting for the operation, and
            // the operation is then released below.
            while (!handle.IsDone && !cancellationToken.IsCancellationRequested)
            {
                var status = handle.GetDownloadStatus();
                // Bytes are divided by 1048576 to give MB; for example, 5242880 of 10485760 bytes
                // reads "5.00/10.00MB".
                onProgress?.Invoke(status.Percent, $"{status.DownloadedBytes / 1048576f:0.00}/{status.TotalBytes / 1048576f:0.00}MB");
                await UniTask.Yield();
            }
            bool succeeded = handle.IsDone && handle.Status == AsyncOperationStatus.Succeeded;
            var final = handle.GetDownloadStatus();
            // On success the message is empty. Otherwise it is the operation's exception message,
            // or "Cancelled" when there is none, as after an early cancel.
            onFinished?.Invoke(final.DownloadedBytes, succeeded ? string.Empty : handle.OperationException?.Message ?? "Cancelled");
            // The handle is released before onComplete or onFailed runs.
            Addressables.Release(handle);
            if (succeeded)
                onComplete?.Invoke();
            else
                onFailed?.Invoke();
        }
    }
}
