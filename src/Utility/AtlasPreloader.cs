/*
 * Preloads every Addressables SpriteAtlas labelled AtlasPreload and answers
 * SpriteAtlasManager.atlasRequested from that set. An atlas that is not preloaded is loaded on its
 * own by tag. InitializeAsync fills _preloadedByName and completes _preloadDone, and request
 * handling first awaits _preloadDone, so late-bound atlas requests wait for the preload. Release
 * increments _generation, releases the handles, clears the caches and installs a fresh
 * _preloadDone. Each async path records the generation before it awaits; if the generation has
 * changed when it resumes, it drops its result and goes back through the normal path. All state is
 * static and shared by every caller.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.U2D;

namespace Utility
{
    public static class AtlasPreloader
    {
        public const string Label = "AtlasPreload";

        /// <summary>
        /// Stays default until a preload load starts and returns to default on Release.
        /// PreloadedCount checks IsValid before reading Result.
        /// </summary>
        private static AsyncOperationHandle<IList<SpriteAtlas>> _preloadHandle;
        /// <summary>
        /// Set before the first await, so a second concurrent InitializeAsync takes the waiting
        /// branch instead of loading again.
        /// </summary>
        private static bool _initialized;

        /// <summary>lazy-load 的 handle（key = atlas tag）。生命週期交由此類管理。</summary>
        private static readonly Dictionary<string, AsyncOperationHandle<SpriteAtlas>> _lazyHandles = new Dictionary<string, AsyncOperationHandle<SpriteAtlas>>();

        /// <summary>依 atlas asset 名稱快取已預載的 SpriteAtlas。
        /// 呼叫 <see cref="Release"/> 時清空。</summary>
        private static readonly Dictionary<string, SpriteAtlas> _preloadedByName = new Dictionary<string, SpriteAtlas>();

        /// <summary>代際戳記：Release() 時遞增，舊世代的 async 結果不得寫入新快取。</summary>
        private static int _generation;

        /// <summary>InitializeAsync 是否已啟動（防重入）。</summary>
        public static bool IsInitialized
        {
            get { return _initialized; }
        }

        /// <summary>依名稱取出已預載 atlas；未命中回 null。</summary>
        public static SpriteAtlas GetAtlas(string atlasName)
        {
            // Null or empty names return null without a lookup.
            if (string.IsNullOrEmpty(atlasName)) return null;
            SpriteAtlas atlas;
            return _preloadedByName.TryGetValue(atlasName, out atlas) ? atlas : null;
        }

        /// <summary>目前已預載的所有 SpriteAtlas。</summary>
        public static IEnumerable<SpriteAtlas> PreloadedAtlases => _preloadedByName.Values;

        /// <summary>預載 handle 結果中的 atlas 數量（診斷用）。</summary>
        public static int PreloadedCount
        {
            // Counts the handle's result list. This can exceed the dictionary size, because
            // atlases with the same name share one key.
            get { return _preloadHandle.IsValid() && _preloadHandle.Result != null ? _preloadHandle.Result.Count : 0; }
        }

        /// <summary>預載帶 <see cref="Label"/> 標籤的所有 SpriteAtlas，並掛上 atlasRequested handler。
        /// 已啟動則只等待本代預載完成；等待期間若被 Release 換代，則以新代重新啟動。</summary>
        public static async UniTask InitializeAsync()
        {
            if (_initialized)
            {
                // A caller that arrives while the load is running only waits for it; it never
                // starts a second load.
                await WaitPreloadDoneAsync();
                return;
            }
            _initialized = true;
            // The generation and source are recorded at the start, so this call completes its own
            // source and can tell whether Release ran during any await.
            int gen = _generation;
            UniTaskCompletionSource done = _preloadDone;

            // Removing before adding keeps exactly one subscription, even though
            // RegisterAtlasRequestedEarly already added the handler.
            SpriteAtlasManager.atlasRequested -= OnAtlasRequested;
            SpriteAtlasManager.atlasRequested += OnAtlasRequested;

            AsyncOperationHandle<IList<IResourceLocation>> locOp = default;
            try
            {
                // Locations are queried first, so an empty label is found without starting an
                // asset load.
                locOp = Addressables.LoadResourceLocationsAsync(Label, typeof(SpriteAtlas));
                await locOp.Task;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[AtlasPreloader] 取得 location 失敗（視為無資料）：" + e.Message);
                // The locations handle is released on failure too, and waiters are let go before
                // returning.
                if (locOp.IsValid()) Addressables.Release(locOp);
                done.TrySetResult();
                // After a Release, _initialized is false again, so this call starts the new
                // generation's preload. If another caller already started it, this call just
                // waits.
                if (gen != _generation) await InitializeAsync();
                return;
            }

            // hasAtlas is read before the locations handle is released, because it comes from that
            // handle's Result.
            bool hasAtlas = locOp.Status == AsyncOperationStatus.Succeeded && locOp.Result != null && locOp.Result.Count > 0;
            if (locOp.IsValid()) Addressables.Release(locOp);

            if (gen != _generation)
            {
                done.TrySetResult();
                await InitializeAsync();
                return;
            }
            // With nothing labelled, the source is still completed, so every request goes straight
            // to the lazy-load path.
            if (!hasAtlas)
            {
                Debug.LogWarning("[AtlasPreloader] 沒有 SpriteAtlas 帶 AtlasPreload 標籤，跳過預載，僅啟用 fallback。（請執行 Tools → Addressables → Tag All Atlases As AtlasPreload 補標）");
                done.TrySetResult();
                return;
            }

            bool superseded = false;
            try
            {
                var handle = Addressables.LoadAssetsAsync<SpriteAtlas>(Label, atlas =>
                {
                    // The callback runs once per loaded atlas. Writes happen only while the
                    // generation is unchanged, so a superseded load never fills the new cache. A
                    // later atlas with the same name overwrites an earlier one.
                    if (gen == _generation && atlas != null) _preloadedByName[atlas.name] = atlas;
                });
                // The handle is stored before awaiting, so a Release during the load can release
                // it once it completes.
                _preloadHandle = handle;
                await handle.Task;
                if (gen != _generation)
                {
                    // The results of a superseded load are dropped; Release already cleared the
                    // cache, and the load restarts after the finally block.
                    superseded = true;
                }
                else if (handle.Status != AsyncOperationStatus.Succeeded)
                {
                    Debug.LogError(string.Format("[AtlasPreloader] 預載失敗：{0}", handle.OperationException));
                }
            }
            catch (System.Exception e)
            {
                if (gen == _generation) Debug.LogError(string.Format("[AtlasPreloader] 預載例外：{0}", e));
                else superseded = true;
            }
            finally
            {
                // The finally block completes the source on every way out of the load, so waiters
                // never stay blocked after a failed or superseded load.
                done.TrySetResult();
            }

            // The restart waits until the old source is completed, so old waiters are released
            // first.
            if (superseded) await InitializeAsync();
        }

        /// <summary>等本代預載完成；等待期間若 source 被 Release 換掉，改等新的 source。</summary>
        private static async UniTask WaitPreloadDoneAsync()
        {
            while (true)
            {
                var done = _preloadDone;              // 快照：換代時舊 source 會被換掉
                await done.Task;
                // Example: a caller awaits S1, then Release completes S1 and installs S2. done no
                // longer equals _preloadDone, so the loop awaits S2. It exits only when the
                // completed source is still current.
                if (done == _preloadDone) break;
            }
        }

        /// <summary>
        /// Runs before the first scene loads, so atlas requests made while that scene loads reach
        /// the handler. They then wait for the preload to finish.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterAtlasRequestedEarly()
        {
            SpriteAtlasManager.atlasRequested -= OnAtlasRequested;
            SpriteAtlasManager.atlasRequested += OnAtlasRequested;
        }

        /// <summary>atlasRequested handler：等預載完成 → 依 tag 回預載 atlas / lazy-load。</summary>
        private static void OnAtlasRequested(string tag, System.Action<SpriteAtlas> callback)
        {
            // The handler returns at once; callback is invoked later, after the preload wait and
            // any lazy load.
            HandleAtlasRequestedAsync(tag, callback).Forget();
        }

        private static async UniTaskVoid HandleAtlasRequestedAsync(string tag, System.Action<SpriteAtlas> callback)
        {
            await WaitPreloadDoneAsync();

            SpriteAtlas preloaded;
            // The requested tag is looked up by atlas asset name, the key the preload callback
            // used.
            if (_preloadedByName.TryGetValue(tag, out preloaded) && preloaded != null)
            {
                if (AtlasBindingDiagnostics.IsDiagLogEnabled)
                {
                    Debug.Log(string.Format("[AtlasPreloader] bind tag={0} atlas#{1} gen={2}",
                        tag, preloaded.GetInstanceID(), _generation));
                }
                callback(preloaded);
                return;
            }

            AsyncOperationHandle<SpriteAtlas> lazy;
            if (_lazyHandles.TryGetValue(tag, out lazy) == false)
            {
                LoadAtlasWhenReady(tag, callback).Forget();
                return;
            }
            // An invalid stored handle, for example one already released, is replaced by a fresh
            // load.
            if (lazy.IsValid() == false)
            {
                // 已失效的 handle → 清鍵後重新 lazy-load
                _lazyHandles.Remove(tag);
                LoadAtlasWhenReady(tag, callback).Forget();
                return;
            }
            // A finished lazy load is reused without another Addressables call.
            if (lazy.Status == AsyncOperationStatus.Succeeded)
            {
                callback(lazy.Result);
                return;
            }
            // A load still in progress for this tag is shared, not duplicated.
            WaitLazyHandle(tag, lazy, callback).Forget();
        }

        /// <summary>等待進行中的 lazy handle；等待期間換代則改走常規路徑重判。</summary>
        private static async UniTaskVoid WaitLazyHandle(string tag, AsyncOperationHandle<SpriteAtlas> handle, System.Action<SpriteAtlas> callback)
        {
            // Recorded before the await, so a Release while the load runs sends the request back
            // through the normal path.
            int gen = _generation;
            try
            {
                await handle.Task;
            }
            catch (System.Exception)
            {
                // 失敗結果由下方 Status 判斷處理
            }
            if (gen != _generation)
            {
                HandleAtlasRequestedAsync(tag, callback).Forget();
                return;
            }
            // A failed or invalid handle yields null to the callback.
            callback((handle.IsValid() && handle.Status == AsyncOperationStatus.Succeeded) ? handle.Result : null);
        }

        /// <summary>Lazy-load：未預載的 atlas → 等 Addressables 初始化後 LoadAssetAsync(tag)。</summary>
        private static async UniTaskVoid LoadAtlasWhenReady(string tag, System.Action<SpriteAtlas> callback)
        {
            int gen = _generation;
            // 未等 Addressables init 直接呼叫 LoadAssetAsync 會失敗，先等初始化完成。
            try
            {
                await Addressables.InitializeAsync().Task;
            }
            catch (System.Exception e)
            {
                if (gen != _generation)
                {
                    HandleAtlasRequestedAsync(tag, callback).Forget();
                    return;
                }
                Debug.LogError("[AtlasPreloader] Addressables 初始化失敗: " + e.Message);
                callback(null);
                return;
            }
            // Another request for the same tag may have stored a handle during the initialization
            // await. Going back through the normal path makes this request share that handle
            // instead of loading twice.
            if (gen != _generation || _lazyHandles.ContainsKey(tag))
            {
                // 換代或已有同 tag 的 handle → 重走常規路徑
                HandleAtlasRequestedAsync(tag, callback).Forget();
                return;
            }

            var op = Addressables.LoadAssetAsync<SpriteAtlas>(tag);
            // The handle is stored before awaiting, so concurrent requests for this tag find it
            // and wait on it.
            _lazyHandles[tag] = op;
            try
            {
                await op.Task;
            }
            catch (System.Exception e)
            {
                if (gen != _generation)
                {
                    HandleAtlasRequestedAsync(tag, callback).Forget();
                    return;
                }
                Debug.LogError("[AtlasPreloader] Lazy-load 例外 tag=" + tag + ": " + e.Message);
                ReleaseFailedLazyHandle(tag, op);
                callback(null);
                return;
            }
            if (gen != _generation)
            {
                HandleAtlasRequestedAsync(tag, callback).Forget();
                return;
            }

            if (op.Status == AsyncOperationStatus.Succeeded)
            {
                callback(op.Result);
            }
            else
            {
                Debug.LogError(string.Format("[AtlasPreloader] Lazy-load 失敗: {0} → {1}", tag, op.OperationException));
                ReleaseFailedLazyHandle(tag, op);
                callback(null);
            }
        }

        /// <summary>釋放失敗的 lazy handle，並在字典中仍是同一 handle 時一併移除條目。</summary>
        private static void ReleaseFailedLazyHandle(string tag, AsyncOperationHandle<SpriteAtlas> op)
        {
            AsyncOperationHandle<SpriteAtlas> current;
            // The entry is removed only while it still holds this handle, so a newer load stored
            // under the same tag is kept.
            if (_lazyHandles.TryGetValue(tag, out current) && current.Equals(op))
            {
                _lazyHandles.Remove(tag);
            }
            if (op.IsValid())
            {
                Addressables.Release(op);
            }
        }

        /// <summary>釋放所有預載與 lazy-load 的 handle 並換代。
        /// 未完成的 handle 等 Completed 後再釋放。</summary>
        public static void Release()
        {
            // The generation is incremented first, so every async path that resumes after this
            // sees the change.
            _generation++;

            foreach (KeyValuePair<string, AsyncOperationHandle<SpriteAtlas>> kv in _lazyHandles)
            {
                ReleaseWhenDone(kv.Value);
            }
            // The dictionary is cleared after the loop, since removing entries while enumerating
            // it would throw.
            _lazyHandles.Clear();

            // A preload that is still loading is released when it completes, not cancelled here.
            ReleaseWhenDone(_preloadHandle);
            _preloadHandle = default;
            _preloadedByName.Clear();
            // The next InitializeAsync then runs a full preload again.
            _initialized = false;

            // 新代際另起 source，再放行仍在等待舊 source 的呼叫端。
            var previous = _preloadDone;
            // The new source is installed before the old one is completed. A waiter resumed by
            // TrySetResult would otherwise still see the old source as current and stop waiting
            // too early.
            _preloadDone = new UniTaskCompletionSource();
            previous.TrySetResult();
        }

        /// <summary>不 Release 已失效 handle；未完成的 handle 等 Completed 後再釋放。</summary>
        private static void ReleaseWhenDone<T>(AsyncOperationHandle<T> handle)
        {
            if (!handle.IsValid())
            {
                return;
            }

            if (handle.IsDone)
            {
                Addressables.Release(handle);
            }
            else
            {
                // Releasing on completion lets an in-flight load finish before its handle is
                // released.
                handle.Completed += h => Addressables.Release(h);
            }
        }

        /// <summary>本代預載完成狀態。atlasRequested handler 會 await 這個。</summary>
        private static UniTaskCompletionSource _preloadDone = new UniTaskCompletionSource();
    }
}
