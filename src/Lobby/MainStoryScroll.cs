/*
 * Culls a freely laid out story map. Each MainStoryData holds a Position relative to the content's
 * centre. On every scroll change the viewport is turned into a padded rectangle in that same
 * space; levels inside it get a pooled item and levels outside are despawned, tracked by list
 * index in activeLevels. ScrollToLevel animates content.anchoredPosition with a coroutine, mapping
 * the levels' Y range linearly onto the content's top-to-bottom scroll range. Initialize must run
 * before SetLevelData, and RegisterEvent before items are shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;

namespace Lobby
{
    public class MainStoryScroll : MonoBehaviour
    {
        #region Header
        [Header("References")]
        [SerializeField] private GameObject LevelItemPrefab;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private RectTransform content;
        [SerializeField] private RectTransform viewport;
        
        [Header("Settings")]
        [SerializeField] private float cullPadding = 200f;
        [SerializeField] private float scrollDuration = 0.3f;
        [Tooltip("高於此 Y 坐標的關卡視為頂部關卡，會直接滾動到最上方")]
        [SerializeField] private float topLevelThreshold = 800f;
        #endregion

        #region FiledData
        /// <summary>
        /// The index of each entry is the key used in activeLevels, so reordering the list
        /// invalidates the spawned items until ClearAllLevels runs.
        /// </summary>
        private List<MainStoryData> levelDataList;
        private ObjectPool<MainStoryItemActor> levelPool;
        /// <summary>
        /// Holds only levels currently inside the padded viewport, mapping a data index to its
        /// spawned item.
        /// </summary>
        private Dictionary<int, MainStoryItemActor> activeLevels;
        
        // 事件
        private Action<MainStoryData, UnityEngine.Transform> onLevelClickCallback;
        
        // 華麗滾動協程
        private Coroutine scrollCoroutine;
        #endregion

        /// <summary>
        /// 初始化滾動視圖
        /// </summary>
        public void Initialize()
        {
            // ClearAllLevels and ShowLevel depend on this dictionary and pool, so they fail if
            // Initialize has not run.
            activeLevels = new Dictionary<int, MainStoryItemActor>();
            levelPool = new ObjectPool<MainStoryItemActor>(LevelItemPrefab, 10, false, content, "", OnCreateLevelItem);
            
            if (scrollRect != null)
            {
                // Each change reported by the scroll rect re-runs the culling pass.
                scrollRect.onValueChanged.AddListener(OnScroll);
            }
            
            UnityEngine.Canvas.ForceUpdateCanvases();
        }
        
        /// <summary>
        /// 註冊事件回調
        /// </summary>
        public void RegisterEvent(Action<MainStoryData, UnityEngine.Transform> onLevelClick)
        {
            // Items receive the callback only when ShowLevel spawns them, so items already on
            // screen keep the previous one.
            onLevelClickCallback = onLevelClick;
        }
        
        /// <summary>
        /// 設定關卡數據
        /// </summary>
        public void SetLevelData(List<MainStoryData> data)
        {
            levelDataList = data;
            
            // 停止進行中的滾動協程
            if (scrollCoroutine != null)
            {
                StopCoroutine(scrollCoroutine);
                scrollCoroutine = null;
            }
            
            // 清除舊數據
            ClearAllLevels();
            
            // 初始滾動
            if (scrollRect != null)
            {
                // A normalized position of 0 is the bottom, so a new data set opens at the bottom
                // of the map.
                scrollRect.verticalNormalizedPosition = 0f;
            }
            
            // The layout is forced current before culling, so the content and viewport rects are
            // up to date.
            UnityEngine.Canvas.ForceUpdateCanvases();
            RefreshVisibleLevels();
        }
    
        /// <summary>
        /// 清除所有關卡
        /// </summary>
        public void ClearAllLevels()
        {
            foreach (var kvp in activeLevels)
            {
                levelPool.Despawn(kvp.Value);
            }
            // Clearing happens after the loop because removing entries while enumerating a
            // Dictionary throws.
            activeLevels.Clear();
        }
        
        /// <summary>
        /// 刷新可見的關卡
        /// </summary>
        public void RefreshVisibleLevels()
        {
            if (levelDataList == null || levelDataList.Count == 0)
                return;
            
            // Returns quietly when Initialize has not created the dictionary.
            if (activeLevels == null)
            {
                return;
            }
            
            Rect viewportLocalRect = GetViewportLocalRect();
            
            // Every level is checked on each call: newly visible levels spawn, newly hidden ones
            // despawn, and the rest are left untouched.
            for (int i = 0; i < levelDataList.Count; i++)
            {
                var data = levelDataList[i];
                bool isVisible = IsPositionInViewport(data.Position, viewportLocalRect);
                
                if (isVisible)
                {
                    if (!activeLevels.ContainsKey(i))
                    {
                        ShowLevel(i, data);
                    }
                }
                else
                {
                    if (activeLevels.ContainsKey(i))
                    {
                        HideLevel(i);
                    }
                }
            }
        }
        
        /// <summary>
        /// 滾動到指定關卡
        /// </summary>
        /// <param name="levelIndex">關卡索引</param>
        /// <param name="duration">滾動時間</param>
        public void ScrollToLevel(int levelIndex, float duration = -1f)
        {
            // Also rejects calls made before SetLevelData.
            if (levelDataList == null || levelIndex < 0 || levelIndex >= levelDataList.Count)
            {
                UnityEngine.Debug.LogWarning($"Invalid level index: {levelIndex}");
                return;
            }
            
            // The default of -1 selects the inspector scrollDuration; a duration of 0 skips the
            // animation loop and jumps straight to the target.
            if (duration < 0f)
                duration = scrollDuration;
            
            Vector2 targetPosition = levelDataList[levelIndex].Position;
            
            // The running animation is stopped first so that two coroutines never write
            // anchoredPosition at once.
            if (scrollCoroutine != null)
            {
                StopCoroutine(scrollCoroutine);
            }
            
            scrollCoroutine = StartCoroutine(ScrollToPositionCoroutine(targetPosition, duration));
        }
        
        /// <summary>
        /// 根據關卡名稱滾動
        /// </summary>
        public void ScrollToLevelByName(string levelName, float duration = -1f)
        {
            if (levelDataList == null)
                return;
            
            // Only the first level with a matching name is used.
            int index = levelDataList.FindIndex(data => data.LevelName == levelName);
            if (index >= 0)
            {
                ScrollToLevel(index, duration);
            }
        }
        
        /// <summary>
        /// 根據當前關卡滾動
        /// </summary>
        public void ScrollToCurrentLevel(float duration = -1f)
        {
            if (levelDataList == null)
                return;
            
            int index = levelDataList.FindIndex(data => data.IsNow);
            if (index >= 0)
            {
                ScrollToLevel(index, duration);
            }
        }
        
        /// <summary>
        /// 查找關卡索引
        /// </summary>
        public int GetLevelIndex(string levelName)
        {
            // Returns -1 both when there is no data and when no name matches.
            if (levelDataList == null)
                return -1;
            return levelDataList.FindIndex(data => data.LevelName == levelName);
        }
        
        #region 回調
        
        private void OnCreateLevelItem(MainStoryItemActor item)
        {
            item.InitializeUI();
        }
        
        private void OnScroll(Vector2 scrollPosition)
        {
            RefreshVisibleLevels();
        }
        
        /// <summary>
        /// 滾動協程
        /// </summary>
        private System.Collections.IEnumerator ScrollToPositionCoroutine(Vector2 targetPosition, float duration)
        {
            // 驗證依賴引用
            if (scrollRect == null || content == null || viewport == null)
            {
                Debug.LogError("[Scroll] Missing references!");
                yield break;
            }

            // 當前內容容器的錨定位置
            Vector2 startAnchoredPosition = content.anchoredPosition;

            // 暫存原始滾動位置，之後要還原
            Vector2 originalAnchoredPosition = content.anchoredPosition;

            // 強制刷新佈局，確保捲動到頂部（1）時的位置計算正確
            scrollRect.verticalNormalizedPosition = 1f;
            // The scroll extremes are measured by setting the normalized position to 1 (top),
            // forcing layout and reading Y, then doing the same at 0 (bottom). The original
            // position is restored before any animation.
            UnityEngine.Canvas.ForceUpdateCanvases();

            // 取得目前容器的 anchoredPosition.y，再暫存為 maxY（首頂位置）
            float maxY = content.anchoredPosition.y;

            // 強制刷新佈局，確保目前捲動位置（0）下的內容高度等計算正確
            scrollRect.verticalNormalizedPosition = 0f;
            UnityEngine.Canvas.ForceUpdateCanvases();

            // 取得目前容器的 anchoredPosition.y，再暫存為 minY（底部位置）
            float minY = content.anchoredPosition.y;
            
            // 回復原始滾動位置
            content.anchoredPosition = originalAnchoredPosition;

            float targetY;

            // A level at or above the threshold scrolls straight to the top extreme.
            if (targetPosition.y >= topLevelThreshold)
            {
                // 直接滾動到頂部位置
                targetY = maxY;
            }
            else
            {
                // 獲取關卡範圍
                float minLevelY = float.MaxValue;
                float maxLevelY = float.MinValue;
                
                // Scans all levels for their lowest and highest Y.
                foreach (var data in levelDataList)
                {
                    if (data.Position.y < minLevelY) minLevelY = data.Position.y;
                    if (data.Position.y > maxLevelY) maxLevelY = data.Position.y;
                }
                
                float normalizedLevelProgress;
                
                // 避免除以零
                if (Mathf.Approximately(minLevelY, maxLevelY))
                {
                    // With one level, or all levels at the same Y, progress is 1, which selects
                    // the bottom extreme.
                    normalizedLevelProgress = 1f;
                }
                else
                {
                    // The highest level maps to 0 (top) and the lowest to 1 (bottom); for levels
                    // from -1000 to 600, a target at -200 gives (-200-600)/(-1000-600) = 0.5,
                    // halfway between the extremes.
                    normalizedLevelProgress = Mathf.InverseLerp(maxLevelY, minLevelY, targetPosition.y);
                }
                
                // The clamp keeps the result between the two measured extremes.
                targetY = Mathf.Clamp(Mathf.Lerp(maxY, minY, normalizedLevelProgress), maxY, minY);
            }

            // 根據正規化比例求得目標位置
            Vector2 targetAnchoredPosition = new Vector2(startAnchoredPosition.x, targetY);
            
            // 平滑滾動動畫
            float elapsed = 0f;
            // Each frame eases toward the target and re-culls, because anchoredPosition is written
            // directly here.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                t = EaseOutCubic(t);

                content.anchoredPosition = Vector2.Lerp(startAnchoredPosition, targetAnchoredPosition, t);
                RefreshVisibleLevels();
                yield return null;
            }

            // 最後確定目標位置
            content.anchoredPosition = targetAnchoredPosition;
            RefreshVisibleLevels();    
            scrollCoroutine = null;
        }
        
        private float EaseOutCubic(float t)
        {
            // The motion is fast at first and slows down; for example, t = 0.5 gives 1 - 0.125 =
            // 0.875.
            return 1f - Mathf.Pow(1f - t, 3f);
        }
        #endregion
        
        #region UI Helper Methods
        
        private Rect GetViewportLocalRect()
        {
            Vector2 viewportSize = GetViewportSize();
            
            float contentAnchoredY = content.anchoredPosition.y;
            // Shifts the Y reference from the content pivot to its centre; for example, pivot.y =
            // 1 with height 2000 gives -1000.
            float contentPivotOffsetY = content.rect.height * (0.5f - content.pivot.y);
            float contentPivotCorrectionY = contentAnchoredY + contentPivotOffsetY;
            
            // 數學中間物的計算
            float viewportHalfWidth = viewportSize.x * 0.5f; // 視圖寬度的一半
            float viewportHalfHeight = viewportSize.y * 0.5f; // 視圖高度的一半
            
            // When the content moves up, the visible area moves down in content space, hence the
            // negation.
            float localCenterY = -contentPivotCorrectionY;
            
            // 本地範圍，並留出空格
            float contentLeftX = -viewportHalfWidth - cullPadding;
            float contentRightX = viewportHalfWidth + cullPadding;
            float contentBottomY = localCenterY - viewportHalfHeight - cullPadding;
            float contentTopY = localCenterY + viewportHalfHeight + cullPadding;
            
            return Rect.MinMaxRect(contentLeftX, contentBottomY, contentRightX, contentTopY);
        }

        private Vector2 GetViewportSize()
        {
            // 取得 Viewport 可視大小
            Vector2 viewportSize = viewport.rect.size;

            // 若 Viewport rect 為 0，嘗試使用父容器大小與 anchors 比例、sizeDelta 計算
            if (viewportSize.x == 0 || viewportSize.y == 0)
            {
                RectTransform parentRect = viewport.parent as RectTransform;
                if (parentRect != null)
                {
                    Vector2 parentSize = parentRect.rect.size;
                    Vector2 anchorMin = viewport.anchorMin;
                    Vector2 anchorMax = viewport.anchorMax;
                    
                    // 父 rect 尺寸
                    viewportSize = parentSize;

                    // 當 anchors 產生的區域 < 1（代表 viewport 不是全拉伸）
                    if (anchorMin != anchorMax) // 不相等才套用比例
                    {
                        // anchor 比例
                        Vector2 anchorRatio = anchorMax - anchorMin; // 例：(0.25,0.25) - (0,0) = 0.25

                        viewportSize.x *= anchorRatio.x;
                        viewportSize.y *= anchorRatio.y;
                    }
                    // 加上 viewport 自身定義的 sizeDelta，會加在「比例後」的尺寸上
                    viewportSize += viewport.sizeDelta;
                }
            }

            return viewportSize;
        }

        private bool IsPositionInViewport(Vector2 position, Rect viewportRect)
        {
            // Valid only because ShowLevel anchors items at the content's centre, putting Position
            // in the same space as the rect.
            return viewportRect.Contains(position);
        }
        
        private void ShowLevel(int index, MainStoryData data)
        {
            var level = levelPool.Spawn();
            level.transform.SetParent(content, false);
            
            RectTransform rectTransform = level.GetComponent<RectTransform>();
            
            // 設置 anchor
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            
            rectTransform.anchoredPosition = data.Position;
            rectTransform.localScale = Vector3.one;
            
            // Done on every spawn because pooled items are reused across levels.
            level.RegisterEvent(onLevelClickCallback);
            level.ConfigureCell(data, index);
            
            activeLevels[index] = level;
        }
        
        private void HideLevel(int index)
        {
            // Tolerates an index that is not shown.
            if (activeLevels.TryGetValue(index, out var item))
            {
                levelPool.Despawn(item);
                activeLevels.Remove(index);
            }
        }
        #endregion
    }
}
