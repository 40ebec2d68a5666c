/*
 * Defers forced layout rebuilds to Canvas.willRenderCanvases, so each requested RectTransform is
 * rebuilt at most once per flush. RequestRebuild lazily creates one persistent component, whose
 * OnEnable hooks FlushPending to drain the shared static Pending set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BaseService {
    /// <summary>
    /// 將 HorizontalLayoutGroup/VerticalLayoutGroup 的強制重建批次合併到
    /// Canvas.willRenderCanvases 的單一時機：同一幀內多個方塊都請求重建同一個群組時，
    /// HashSet 自動去重，GenerateLayoutInGroup 只會跑一次，而不是逐個被 SetActive 戳到而多次重建。
    /// </summary>
    public class LayoutRebuildBatcher : MonoBehaviour {
        static readonly HashSet<RectTransform> Pending = new HashSet<RectTransform>();
        static LayoutRebuildBatcher _instance;

        void OnEnable() {
            _instance = this;
            Canvas.willRenderCanvases += FlushPending;
        }

        void OnDisable() {
            Canvas.willRenderCanvases -= FlushPending;
            if (_instance == this) { _instance = null; }
        }

        public static void RequestRebuild(RectTransform rect) {
            // Null targets and targets inactive in the hierarchy are dropped. A rect requested
            // twice before a flush leaves one entry.
            if (rect == null || !rect.gameObject.activeInHierarchy) { return; }
            EnsureInstance();
            Pending.Add(rect);
        }

        static void EnsureInstance() {
            if (_instance != null) { return; }
            var go = new GameObject("LayoutRebuildBatcher");
            _instance = go.AddComponent<LayoutRebuildBatcher>();
            DontDestroyOnLoad(go);
        }

        static void FlushPending() {
            if (Pending.Count == 0) { return; }
            // The set is copied and cleared before any rebuild, so rects requested during a
            // rebuild wait for the next flush.
            var snapshot = new List<RectTransform>(Pending);
            Pending.Clear();
            for (int i = 0; i < snapshot.Count; i++) {
                var rect = snapshot[i];
                // Targets destroyed since the request compare equal to null in Unity and are
                // skipped.
                if (rect != null && rect.gameObject != null) {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
                }
            }
        }
    }
}
