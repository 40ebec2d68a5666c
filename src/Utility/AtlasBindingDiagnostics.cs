/*
 * Finds UI Images whose packed sprite no longer matches the copy held by a preloaded SpriteAtlas,
 * and puts the atlas copy back. ScanAndRepair runs at once. The two deferred entry points wait
 * real time or one frame in fire-and-forget UniTasks that catch and log any exception. For each
 * Image the path is: packed sprite, then an atlas from AtlasPreloader.PreloadedAtlases that can
 * bind it, then that atlas's sprite of the same name (cached), then a texture check, a misbinding
 * test and the replacement. Only the log output depends on IsDiagLogEnabled.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 已 pack 圖集圖片「貼圖失效 / 綁錯」的後處理掃描器。
    ///
    /// 此類**只負責事後掃描與修復**：逐一比對 Image 的 sprite 與已預載 atlas 的正本，不一致則換回正本。
    ///
    /// ★ Log 等級（僅在 <see cref="IsDiagLogEnabled"/> 時輸出）：
    ///   - 實際修復（貼圖與 atlas 正本不符）→ Debug.LogWarning
    ///   - 修復失敗（貼圖失效且無法修）→ Debug.LogError
    /// </summary>
    public static class AtlasBindingDiagnostics
    {
        private const string TAG = "[AtlasBinding]";
        private const string CLONE_SUFFIX = "(Clone)";

        /// <summary>用「atlas instanceID + sprite name」快取 atlas 正本，避免每次掃描都呼叫 GetSprite。</summary>
        private static readonly Dictionary<string, Sprite> _correctCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// 除錯 log 只在編輯器與 Development 環境輸出。
        /// 修復動作本身不受此 flag 影響（log 旗標屬「輸出」，不屬「功能」）。
        /// </summary>
        public static bool IsDiagLogEnabled
        {
            // True in the editor or when StaticData reports Environment.Development_0.
            get { return Application.isEditor || StaticData.Inst.Environment == Environment.Development_0; }
        }

        // ------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------
        /// <summary>
        /// 延遲 delaySec 秒（不受 timeScale 影響）後掃描。root=null 掃全場景。
        /// </summary>
        public static void ScanAndRepairDelayed(string reason, float delaySec = 0f, Transform root = null)
        {
            // hasRoot is fixed now, because after the delay a destroyed root and a scene-wide
            // request would both read as null.
            ScanDelayedAsync(reason, delaySec, root, hasRoot: root != null).Forget();
        }

        /// <summary>下一幀掃描（等 Instantiate 內所有 Awake + OnEnable 跑完）。</summary>
        public static void ScanAndRepairNextFrame(string reason, Transform root)
        {
            // Unlike the delayed variant, a null root is ignored here rather than triggering a
            // scene-wide scan.
            if (root == null) return;
            ScanNextFrameAsync(reason, root).Forget();
        }

        private static async UniTaskVoid ScanDelayedAsync(string reason, float delaySec, Transform root, bool hasRoot)
        {
            try
            {
                await UniTask.Delay(System.TimeSpan.FromSeconds(delaySec), ignoreTimeScale: true);
                // hasRoot=true 但 root 變 null 代表被 Destroy；root 本來就是 null（全場景）則正常掃。
                if (hasRoot && root == null) return;
                ScanAndRepair(reason, root);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning(string.Format("{0} reason={1} 掃描例外（已忽略）：{2}", TAG, reason, e));
            }
        }

        private static async UniTaskVoid ScanNextFrameAsync(string reason, Transform root)
        {
            try
            {
                await UniTask.Yield();
                // A root destroyed during the one-frame wait reads as null, so the scan is
                // skipped.
                if (root == null) return;
                ScanAndRepair(reason, root);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning(string.Format("{0} reason={1} 掃描例外（已忽略）：{2}", TAG, reason, e));
            }
        }

        // ------------------------------------------------------------------
        // 掃描
        // ------------------------------------------------------------------
        public static void ScanAndRepair(string reason, Transform root = null)
        {
            // With a root, inactive descendants are included; without one, only active Images in
            // loaded scenes are found, in no particular order. The Object[] type holds either
            // array, and each element is cast back below.
            Object[] images = root != null ? root.GetComponentsInChildren<Image>(true) : Object.FindObjectsByType<Image>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            bool diagLog = IsDiagLogEnabled;
            int repaired = 0;
            int broken = 0;

            for (int i = 0; i < images.Length; i++)
            {
                if (!(images[i] is Image image)) continue;
                if (image == null) continue;      // UnityEngine.Object 的 null 判斷（已 Destroy 的物件）
                Sprite sprite = image.sprite;
                if (sprite == null) continue;
                // Unpacked sprites are skipped because they have no atlas copy to compare against.
                if (!sprite.packed) continue;

                SpriteAtlas atlas = FindAtlas(sprite);
                // An atlas that is not preloaded, or that cannot bind the sprite, leaves the Image
                // untouched.
                if (atlas == null) continue;

                // Example: "icon_gold(Clone)" becomes "icon_gold", the name the atlas knows.
                string spriteName = StripClone(sprite.name);  // clone 名字是 "xxx(Clone)" 格式

                Sprite correct = GetCorrectSprite(atlas, spriteName);
                // If the atlas has no sprite of that name, the Image is skipped and counted
                // neither as repaired nor as broken.
                if (correct == null) continue;

                // A broken atlas copy is counted but never assigned, because swapping would not
                // restore the texture.
                if (correct.texture == null)
                {
                    // atlas 本身就壞了 → 只能報，不假裝修得好
                    broken++;
                    if (diagLog)
                    {
                        Debug.LogError(string.Format(
                            "{0} reason={1} atlas={2}#{3} 貼圖失效，無法修復 path={4} sprite={5}",
                            TAG, reason, atlas.name, atlas.GetInstanceID(), GetPath(image.transform), spriteName));
                    }
                    continue;
                }

                // Matching sprites are left alone, so a healthy Image is never reassigned.
                if (!IsMisbound(sprite, correct)) continue;

                // 與 atlas 正本比對確認後才替換
                if (diagLog)
                {
                    Texture2D oldTex = sprite.texture;
                    Debug.LogWarning(TAG + " reason=" + reason + " path=" + GetPath(image.transform) + " sprite=" + spriteName + " " + string.Format(
                        "actualTex={0} expectedTex={1}#{2}",
                        oldTex != null ? oldTex.name + "#" + oldTex.GetInstanceID() : "null",
                        correct.texture.name, correct.texture.GetInstanceID()));
                }

                // Assigning the atlas's own Sprite makes the Image use the atlas texture again.
                image.sprite = correct;
                repaired++;
            }

            if (diagLog)
            {
                // scanned counts every Image found, including the ones skipped above, so it can
                // exceed repaired plus broken.
                Debug.Log(string.Format("{0} reason={1} scanned={2} repaired={3} broken={4}",
                    TAG, reason, images.Length, repaired, broken));
            }
        }

        private static SpriteAtlas FindAtlas(Sprite sprite)
        {
            foreach (SpriteAtlas atlas in AtlasPreloader.PreloadedAtlases)
            {
                // The first preloaded atlas that CanBindTo the sprite wins, in dictionary
                // enumeration order.
                if (atlas != null && atlas.CanBindTo(sprite)) return atlas;
            }
            return null;
        }

        private static Sprite GetCorrectSprite(SpriteAtlas atlas, string spriteName)
        {
            // Example: atlas instance ID 1234 and sprite "icon" give the key "1234|icon".
            string key = atlas.GetInstanceID() + "|" + spriteName;
            Sprite cached;
            // A cached sprite that was destroyed compares equal to null, so it is fetched again
            // and the entry is overwritten.
            if (_correctCache.TryGetValue(key, out cached) && cached != null) return cached;

            Sprite sprite = atlas.GetSprite(spriteName);
            // Misses are not cached, so a name absent from the atlas calls GetSprite on every
            // scan.
            if (sprite != null) _correctCache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// 判定：此 Sprite 與 atlas 正本不一致 → 貼圖綁錯了。
        /// 只有雙方皆為 Rectangle packing 時才比對 textureRect；Tight packing 的 rect 差異不當成壞掉。
        /// </summary>
        private static bool IsMisbound(Sprite sprite, Sprite correct)
        {
            Texture2D tex = sprite.texture;
            // A missing texture, or a texture different from the atlas copy's, counts as misbound.
            // Example: a sprite on texture A when the atlas copy uses texture B.
            if (tex == null || tex != correct.texture) return true;

            // With the same texture, only two Rectangle-packed sprites are compared by
            // textureRect. Any Tight packing counts as bound.
            return sprite.packingMode == SpritePackingMode.Rectangle && correct.packingMode == SpritePackingMode.Rectangle
                && sprite.textureRect != correct.textureRect;
        }

        private static string StripClone(string name)
        {
            // Only one trailing suffix is removed: "a(Clone)(Clone)" becomes "a(Clone)".
            if (!name.EndsWith(CLONE_SUFFIX, System.StringComparison.Ordinal)) return name;
            return name.Substring(0, name.Length - CLONE_SUFFIX.Length);
        }

        private static string GetPath(Transform t)
        {
            string path = t.name;
            Transform p = t.parent;
            // At most 8 ancestors are added, so the path holds at most 9 names and higher
            // ancestors are dropped.
            int guard = 0;
            while (p != null && guard < 8)
            {
                path = p.name + "/" + path;
                p = p.parent;
                guard++;
            }
            return path;
        }
    }
}
