/*
 * Loads a prefab by key through AddressablesManager.LoadAsset, merging requests for the same key
 * that arrive while a load is in flight so that one load serves every waiting callback. _loading
 * holds an entry only while that key is loading; after completion, the next request starts a fresh
 * load. InstantiateActors builds on LoadPrefab, waiting inside a coroutine for the prefab and then
 * creating the requested number of CustomizationActor copies one frame apart.
 */
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// CharacterActor 使用的動畫 Prefab 與執行期 Actor 的共用入口。
    /// 由此型別維護載入中的請求與 Actor 實體化流程。
    /// </summary>
    public static class CharacterSkillPrefabKey
    {
        /// <summary>
        /// 詠唱（施法）動作 Prefab。
        /// </summary>
        public const string Casting = "Customization_casting.prefab";

        /// <summary>
        /// 技能正常出招動作 Prefab。
        /// </summary>
        public const string Action = "Customization_action.prefab";

        /// <summary>
        /// 技能正式出招動作 Prefab。
        /// </summary>
        public const string Skill = "Customization_skill.prefab";

        public static void LoadPrefab(string key, System.Action<GameObject> onLoaded)
        {
            // A duplicate request made while the key is loading is only queued and receives the
            // same result.
            if (_loading.TryGetValue(key, out var callbacks))
            {
                callbacks.Add(onLoaded);
                return;
            }

            // The entry is created before the load starts, so a completion that fires
            // synchronously still finds its callbacks.
            _loading[key] = new System.Collections.Generic.List<System.Action<GameObject>> { onLoaded };

            try
            {
                UnityEngine.AddressableAssets.AddressablesManager.LoadAsset<GameObject>(
                    key,
                    (k, prefab) => CompleteLoad(key, prefab),
                    (k) => CompleteLoad(key, null));
            }
            catch
            {
                // If the load call throws, the waiting callbacks get null and the entry is cleared
                // before the exception is rethrown, so the key is not left pending.
                CompleteLoad(key, null);
                throw;
            }
        }

        private static void CompleteLoad(string key, GameObject prefab)
        {
            // A second completion for the same key finds no entry and returns, so callbacks never
            // run twice.
            if (!_loading.TryGetValue(key, out var callbacks))
            {
                return;
            }

            // The entry is removed before the callbacks run, so a callback that requests the same
            // key starts a new load instead of joining a finished list.
            _loading.Remove(key);

            // A failure is logged once; the callbacks still run and receive null.
            if (prefab == null)
            {
                Debug.LogError("[CharacterSkillPrefabKey] " + key + " 載入失敗");
            }

            foreach (var callback in callbacks)
            {
                // Each callback is isolated, so an exception in one is logged and the rest still
                // run.
                try
                {
                    callback?.Invoke(prefab);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public static System.Collections.IEnumerator InstantiateActors(
            string key, Transform parent, int count,
            System.Action<CustomizationActor> onCreated)
        {
            // A zero or negative count returns before any load starts.
            if (count <= 0)
            {
                yield break;
            }

            var done = false;
            GameObject prefab = null;
            // Polls once per frame until the callback fires; when the load completes
            // synchronously, done is already true and no frame is spent waiting.
            LoadPrefab(key, asset => { prefab = asset; done = true; });
            while (!done)
            {
                yield return null;
            }

            if (prefab == null)
            {
                yield break;
            }

            for (var i = 0; i < count; i++)
            {
                // Creation stops if the parent has been destroyed while the coroutine was waiting.
                if (parent == null)
                {
                    yield break;
                }

                var actor = UnityEngine.Object
                    .Instantiate(prefab, parent)
                    .GetComponent<CustomizationActor>();
                // The actor is null when the prefab has no CustomizationActor component.
                onCreated?.Invoke(actor);

                // Waits one frame between copies but not after the last; for a count of 3 that is
                // create, wait, create, wait, create.
                if (i < count - 1)
                {
                    yield return null;
                }
            }
        }

        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Action<GameObject>>> _loading =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Action<GameObject>>>();
    }
}
