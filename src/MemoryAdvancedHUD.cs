/*
 * On-screen diagnostics. Update adds unscaled time to two timers. Every fastUpdateInterval it
 * rebuilds the ping and memory lines, appends the cached slow section and writes the result to
 * uiText. Every slowUpdateInterval it rebuilds the slow section from asset scans, the
 * AddressablesMonitorHelper summary and per-scene counts. Ping runs as a loop of PingEvents:
 * SendPing records UTC time and asks ClientSend for system time; GetPing measures the elapsed
 * time, waits one second and sends again while isPing holds.
 */
using System.Text;
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Profiling;
using System.Runtime;
using Debugs = UnityEngine.Debugs;
using Utility.Event;
using Utility.Singleton;
using Utility;

public class MemoryAdvancedHUD : MonoBehaviour, IEventListener<PingEvent>
{
    #region Ping

    /// <summary>
    /// UTC time of the latest ping request; GetPing subtracts it from the reply time.
    /// </summary>
    DateTime dateTime;
    /// <summary>
    /// Gates StartPing; EndPing clears it, so the loop stops after the current one-second wait.
    /// </summary>
    bool isPing = false;

    #endregion

    #region 檔案資訊

    [Header("UI Text 輸出")]
    public UnityEngine.UI.Text uiText;

    /// <summary>
    /// Toggled only when the threshold state changes.
    /// </summary>
    [Tooltip("超過閾值會 SetActive(true)，可放紅色框/警告圖示")]
    public GameObject warningUI;

    #endregion

    #region 更新頻率設定

    [Header("更新頻率")]
    public float fastUpdateInterval = 0.5f;   // 快速掃描間隔（0.5 秒）

    public float slowUpdateInterval = 5f;     // 慢速掃描間隔（5 秒）

    /// <summary>
    /// Timers are reset to 0 rather than reduced by the interval, so any time past the interval is
    /// dropped.
    /// </summary>
    private float fastTimer = 0f;
    private float slowTimer = 0f;

    // 快速掃描快取
    private long lastMonoUsed = 0;
    /// <summary>
    /// Change in GC.GetTotalMemory between fast passes; it is negative after a collection.
    /// </summary>
    private float lastGCDeltaKB = 0f;

    // 慢速掃描快取
    private string cachedSlowSection = "";

    // StringBuilder 重複使用
    private StringBuilder cachedStringBuilder;
    private const int STRING_BUILDER_CAPACITY = 2048;

    #endregion

    #region 警告設定

    [Header("警告設定")]
    public bool enableWarning = true;
    /// <summary>
    /// Compared with GetAppMemoryMB, the Profiler total allocated memory, not with the sum of all
    /// three memory lines.
    /// </summary>
    public float warningThresholdMB = 1500f;
    public Color normalColor = Color.white;
    public Color warningColor = Color.red;

    #endregion

    #region OnEvent

    void Start()
    {
        // Subscribed here and unsubscribed in OnDestroy.
        EventMGR.Subscribe<PingEvent>(this);

        // 初始化 GC 基準
        lastMonoUsed = GC.GetTotalMemory(false);

        // 初始化 StringBuilder
        cachedStringBuilder = new StringBuilder(STRING_BUILDER_CAPACITY);

        // 初始化 Android 記憶體監控
        InitializeAndroidMemoryMonitor();
    }

    void OnDestroy()
    {
        EventMGR.UnSubscribe<PingEvent>(this);

        // 清理 Android 記憶體監控
        CleanupAndroidMemoryMonitor();
    }

    #endregion

    #region 主循環

    void Update()
    {
        fastTimer += Time.unscaledDeltaTime;
        slowTimer += Time.unscaledDeltaTime;

        // 慢速掃描（5 秒一次）

        if (slowTimer >= slowUpdateInterval)
        {
            slowTimer = 0f;
            cachedSlowSection = BuildSlowSection();
        }

        // 快速掃描（0.5 秒一次）

        if (fastTimer >= fastUpdateInterval)
        {
            fastTimer = 0f;
            string result = BuildFastSection() + cachedSlowSection;

            if (uiText != null)
                uiText.text = result;
        }
    }

    #endregion

    #region callBack

    public void OnEventTrigger(PingEvent events)
    {
        switch (events.Type)
        {
            case PingEventType.SendPing:
                {
                    isPing = true;
                    // isPing is set first because StartPing returns at once while it is false.
                    StartPing();
                    break;
                }
            case PingEventType.GetPing:
                {
                    // GetPing does not check isPing; StartPing decides after the delay whether to
                    // send again.
                    GetPing();
                    break;
                }
            case PingEventType.EndPing:
                {
                    isPing = false;
                    break;
                }
        }
    }

    #endregion

    #region 執行緒

    void StartPing()
    {
        if (isPing == false)
        {
            return;
        }

        dateTime = DateTime.UtcNow;
        Singleton<ClientSend>.Inst.SystemTime();
    }

    /// <summary>
    /// Example: request sent at t and reply at t+0.085 s gives "85". After a 1000 ms delay,
    /// StartPing sends again unless EndPing has cleared isPing.
    /// </summary>
    private async void GetPing()
    {
        TimeSpan time = DateTime.UtcNow - dateTime;
        // F0 rounds the milliseconds to a whole number.
        ping = string.Format("{0:F0}", time.TotalMilliseconds);

        await UniTask.Delay(1000);
        StartPing();
    }

    #endregion

    #region 快速掃描（CPU/GPU）

    /// <summary>
    /// Empty until the first GetPing.
    /// </summary>
    string ping = "";

    private string BuildFastSection()
    {
        // 使用 GC.GetTotalMemory 的精度來計算增量
        long currentMonoUsed = GC.GetTotalMemory(false);
        long deltaBytes = currentMonoUsed - lastMonoUsed;
        lastMonoUsed = currentMonoUsed;
        // Example: growth of 2,097,152 bytes gives 2048 KB.
        lastGCDeltaKB = deltaBytes / 1024f;

        long unityUsed = Profiler.GetTotalAllocatedMemoryLong();
        long graphicsUsed = Profiler.GetAllocatedMemoryForGraphicsDriver();

        float monoMB = currentMonoUsed / (1024f * 1024f);
        float unityMB = unityUsed / (1024f * 1024f);
        float graphicsMB = graphicsUsed / (1024f * 1024f);
        float appMB = GetAppMemoryMB();

        // Percentages are shares of this three-part sum. Example: mono 100 MB, native 300 MB and
        // graphics 100 MB give 20%, 60% and 20%; a zero total gives 0%.
        long total = currentMonoUsed + unityUsed + graphicsUsed;
        float monoPercent = total > 0 ? (float)currentMonoUsed / total : 0f;
        float unityPercent = total > 0 ? (float)unityUsed / total : 0f;
        float graphicsPercent = total > 0 ? (float)graphicsUsed / total : 0f;

        // Warning color and object are refreshed on every fast pass.
        HandleWarning(appMB);

        // 使用 StringBuilder 重複使用，避免字串連接
        cachedStringBuilder.Clear();
        cachedStringBuilder.AppendLine("=== PING (Fast) ===");
        cachedStringBuilder.Append("Ping: ").Append(ping).AppendLine(" / s");
        cachedStringBuilder.AppendLine();

        cachedStringBuilder.AppendLine("=== Memory (Fast) ===");
        AppendMemoryLine(cachedStringBuilder, "Mono (C#): ", monoMB, monoPercent);
        AppendMemoryLine(cachedStringBuilder, "Unity Native: ", unityMB, unityPercent);
        AppendMemoryLine(cachedStringBuilder, "Graphics: ", graphicsMB, graphicsPercent);
        
        cachedStringBuilder.Append("<color=yellow>Total APP: ")
            .Append(appMB.ToString("F1"))
            .AppendLine(" MB</color>");

        cachedStringBuilder.Append("GC Delta: ")
            .Append(lastGCDeltaKB.ToString("F1"))
            .Append(" KB / ")
            .Append(fastUpdateInterval.ToString("F1"))
            .AppendLine("s");

        cachedStringBuilder.AppendLine();

        return cachedStringBuilder.ToString();
    }

    // 輔助方法：添加記憶體行（避免字符串連接）
    private void AppendMemoryLine(StringBuilder sb, string label, float mb, float percent)
    {
        sb.Append(label)
            .Append(mb.ToString("F1"))
            .Append(" MB  (")
            .Append((percent * 100f).ToString("F0"))
            .AppendLine("%)");
    }

    #endregion

    #region 警告處理

    private void HandleWarning(float appMB)
    {
        // With warnings disabled, the text always uses normalColor and warningUI is hidden.
        bool overThreshold = enableWarning && appMB >= warningThresholdMB;

        if (uiText != null)
        {
            uiText.color = overThreshold ? warningColor : normalColor;
        }

        if (warningUI != null)
        {
            // 只在狀態改變時重新設置，避免頻繁調用
            if (warningUI.activeSelf != overThreshold)
            {
                warningUI.SetActive(overThreshold);
            }
        }
    }

    #endregion

    #region Android Runtime HAL 監控

    /// <summary>
    /// 初始化 ANDROID 記憶體監控
    /// </summary>
    private void InitializeAndroidMemoryMonitor()
    {
        // 目前無需初始化操作
    }

    /// <summary>
    /// 清理 ANDROID 記憶體監控
    /// </summary>
    private void CleanupAndroidMemoryMonitor()
    {
        // 目前無需清理操作
    }

    /// <summary>
    /// 取得應用程式記憶體使用量（Unity Profiler 已分配記憶體）
    /// </summary>
    private float GetAppMemoryMB()
    {
        // This is the same Profiler call as unityUsed, so Total APP matches the Unity Native MB
        // figure.
        return Profiler.GetTotalAllocatedMemoryLong() / (1024f * 1024f);
    }

    #endregion

    #region 慢速掃描

    private string BuildSlowSection()
    {
        // A new builder is created on each slow pass; only the fast section reuses one.
        StringBuilder result = new StringBuilder(1024);
        
        result.AppendLine("=== Memory (Slow Scan) ===");

        // for Addressables
        AppendAddressables(result);

        // for Core Asset Types
        AppendAssetSummaryOptimized<Texture>(result, "Textures");
        AppendAssetSummaryOptimized<AudioClip>(result, "AudioClips");
        AppendAssetSummaryOptimized<Mesh>(result, "Meshes");

        // for SkeletonDataAsset
        AppendSpineOptimized(result);

        // for Scene Breakdown (優化版本)
        AppendSceneBreakdownOptimized(result);

        result.AppendLine();
        return result.ToString();
    }

    private void AppendAddressables(StringBuilder sb)
    {
        AddressablesMonitorHelper.GetLoadedAddressablesSummary(out int count, out long bytes);

        sb.AppendLine("[Addressables]");
        sb.Append("Loaded Handles: ")
            .AppendLine(count.ToString());
        sb.Append("Estimated Memory: ")
            .Append((bytes / (1024f * 1024f)).ToString("F1"))
            .AppendLine(" MB");
        sb.AppendLine();
    }

    // 優化版本：快取 + 限制掃描
    private void AppendAssetSummaryOptimized<T>(
        StringBuilder sb,
        string label) where T : UnityEngine.Object
    {
        // 只在必要時掃描，最多掃描前 200 個物件
        T[] assets = Resources.FindObjectsOfTypeAll<T>();
        long total = 0;
        
        // Sizes are read for at most the first 200 objects; Count still reports all of them.
        int maxScan = Mathf.Min(assets.Length, 200);
        for(int i=0;i<maxScan;i++)
        {
            if (assets[i] != null)
                total += Profiler.GetRuntimeMemorySizeLong((UnityEngine.Object)assets[i]);
        }

        // 如果有超過 200 個物件，按比例估算
        if (assets.Length > 200)
        {
            // Extrapolates from the sample. Example: 500 textures whose first 200 total 40 MB give
            // 40 / 200 × 500 = 100 MB. Null entries still count toward maxScan.
            total = (long)(total / (float)maxScan * assets.Length);
        }

        sb.Append("[").Append(label).AppendLine("]");
        sb.Append("Count: ")
            .Append(assets.Length)
            .Append(", Memory: ")
            .Append((total / (1024f * 1024f)).ToString("F1"))
            .AppendLine(" MB");
        sb.AppendLine();
    }

    private void AppendSpineOptimized(StringBuilder sb)
    {
        // No cap here; every SkeletonDataAsset is sized.
        var spineAssets = Resources.FindObjectsOfTypeAll<Spine.Unity.SkeletonDataAsset>();
        long total = 0;

        foreach (var asset in spineAssets)
        {
            if (asset != null)
                total += Profiler.GetRuntimeMemorySizeLong((UnityEngine.Object)asset);
        }

        sb.AppendLine("[Spine SkeletonDataAsset]");
        sb.Append("Count: ")
            .Append(spineAssets.Length)
            .Append(", Memory: ")
            .Append((total / (1024f * 1024f)).ToString("F1"))
            .AppendLine(" MB");
        sb.AppendLine();
    }

    // 優化版本：只掃描 Root GameObjects，避免遍歷所有子物件
    private void AppendSceneBreakdownOptimized(StringBuilder sb)
    {
        sb.AppendLine("[Scenes]");

        int sceneCount = UnityEngine.SceneManagement.SceneManager.sceneCount;
        var rootObjects = new System.Collections.Generic.List<GameObject>(32);

        for (int i = 0; i < sceneCount; i++)
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
            // Scenes that are not loaded are skipped and not listed.
            if (!scene.isLoaded)
                continue;

            rootObjects.Clear();
            scene.GetRootGameObjects(rootObjects);

            int goCount = rootObjects.Count;
            int componentCount = 0;
            
            // 只掃描前 50 個 Root GameObject 的元件估算
            // 來掃描主要的 GO 與元件
            int maxScan = Mathf.Min(goCount, 50);
            for (int j = 0; j < maxScan; j++)
            {
                if (rootObjects[j] != null)
                {
                    // The true argument counts components on inactive children too.
                    var comps = rootObjects[j].GetComponentsInChildren<Component>(true);
                    componentCount += comps.Length;
                }
            }

            // 如果有超過 50 個 GO，按比例估算
            if (goCount > 50)
            {
                // Example: 120 roots whose first 50 hold 1000 components give 1000 / 50 × 120 =
                // 2400.
                componentCount = (int)(componentCount / (float)maxScan * goCount);
            }

            sb.Append(scene.name)
                .Append(": GO=")
                .Append(goCount)
                .Append(", Comp≈")
                .Append(componentCount)
                .AppendLine();
        }

        sb.AppendLine();
    }

    #endregion
}
