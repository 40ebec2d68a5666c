using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;
using UP = UnityEngine.Profiling;

/// <summary>
/// Addressables 長期多載入測試用的分析輔助工具：
/// 外部只要把每個 AsyncOperationHandle 丟進來，
/// 就能隨時拿到「目前還在記憶體中的 Addressables 資產」統計（數量與估算 byte）。
/// </summary>
public static class AddressablesMonitorHelper
{
    /// <summary>
    /// Static, so tracking spans scenes. Entries leave only through Unregister, Clear or the
    /// pruning in GetLoadedAddressablesSummary.
    /// </summary>
    private static readonly List<AsyncOperationHandle> handles = new List<AsyncOperationHandle>(64);

    /// <summary>
    /// 註冊一個正在被持有（尚未釋放）的 AsyncOperationHandle。
    /// </summary>
    public static void Register(AsyncOperationHandle h)
    {
        if (!h.IsValid())
            return;

        // Duplicates are ignored, so one handle counts once.
        if (handles.Contains(h))
            return;

        handles.Add(h);
    }

    /// <summary>
    /// 將 Handle 從追蹤清單移除（通常在呼叫 Release 時一併呼叫）。
    /// </summary>
    public static void Unregister(AsyncOperationHandle h)
    {
        handles.Remove(h);
    }

    /// <summary>
    /// 取得目前仍然有效、且 Result 為 Object 的 handle 數量與估算記憶體大小。
    /// </summary>
    public static void GetLoadedAddressablesSummary(out int count, out long bytes)
    {
        count = 0;
        bytes = 0L;

        // Walks backwards so RemoveAt does not skip the next entry. Handles still loading are
        // kept but skipped until they finish.
        for (int i = handles.Count - 1; i >= 0; i--)
        {
            var h = handles[i];
            if (!h.IsValid())
            {
                handles.RemoveAt(i);
                continue;
            }

            if (!h.IsDone)
                continue;

            count++;

            // Results that are not a UnityEngine.Object add to count but not to bytes.
            UnityEngine.Object obj = h.Result as UnityEngine.Object;
            if (obj != null)
                bytes += UP.Profiler.GetRuntimeMemorySizeLong(obj);
        }
    }

    /// <summary>
    /// 清空目前追蹤的所有 handle（通常在 ReleaseAll 後呼叫）。
    /// </summary>
    public static void Clear()
    {
        handles.Clear();
    }
}
