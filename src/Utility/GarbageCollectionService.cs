/*
 * Shows a memory overlay in debug builds. Every three seconds, once the base controller has
 * initialized, it reads the graphics and system memory sizes plus the allocated, reserved,
 * unused-reserved and managed heap totals. It converts each total to whole megabytes and writes
 * the current, minimum and maximum values into the bound Text fields. Each of the four heap tests
 * keeps its own three fields and follows the same update pattern.
 */
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace Utility {
/// <summary>
/// 記憶體監控，注意：這會造成GC問題
/// </summary>
public class GarbageCollectionService : BaseUIController
{
    //是否展開顯示內存占用情况
    public bool showCollection = false;

    //記憶體監控窗口
    public GameObject ProfilingObject;

    /// <summary>
    /// Assigned in the scene. Every one must be set, because CheckMemory writes to each of them
    /// with no null check.
    /// </summary>
    public Text txtGraphicsMemory;
    public Text txtSystemMemory;
    public Text txtAllocatedMemory;
    public Text txtReservedMemory;
    public Text txtUnusedReservedMemory;
    public Text txtManagedMemory;

    //记录内存最小值
    private long minAllocatedMemory = 0;
    //记录内存最大值
    private long maxAllocatedMemory = 0;
    //当前内存
    private long nowAllocatedMemory = 0;
    //记录内存最小值
    private long minReservedMemory = 0;
    //记录内存最大值
    private long maxReservedMemory = 0;
    //当前内存
    private long nowReservedMemory = 0;
    //记录内存最小值
    private long minUnusedReservedMemory = 0;
    //记录内存最大值
    private long maxUnusedReservedMemory = 0;
    //当前内存
    private long nowUnusedReservedMemory = 0;
    //记录内存最小值
    private long minManagedMemory = 0;
    //记录内存最大值
    private long maxManagedMemory = 0;
    //当前内存
    private long nowManagedMemory = 0;

    // 是否加载完成
    private bool isInitialize = false;

    private void Log(string msg)
    {
        Debug.LogError(msg);
    }

    // Start is called before the first frame update
    void Start()
    {
        // Release players never start polling. InvokeRepeating finds CheckMemory by name, so
        // renaming that method silently stops sampling.
        if (!Debug.isDebugBuild)
        {
            return;
        }

        //每3秒检测一次
        InvokeRepeating("CheckMemory", 0, 3);
    }

    /// <summary>
    /// 内存检测的功能执行
    /// </summary>
    void CheckMemory()
    {
        // Ticks before InitializeUI has run are skipped while polling continues, so sampling
        // starts on the first tick after initialization.
        if (isInitialize)
        {
            //检查设备显存情况（单位：M）
            txtGraphicsMemory.text = string.Format("圖形內存: {0} MB", SystemInfo.graphicsMemorySize);
            //检查设备内存情况（单位：M）
            txtSystemMemory.text = string.Format("系統內存: {0} MB", SystemInfo.systemMemorySize);

            //检验分配内存
            AllocatedMemoryTest();
            //检验可使用内存
            ReservedMemoryTest();
            //检验未使用内存
            UnusedReservedMemoryTest();
            //检验GC内存
            GCTest();
        }
    }

    /// <summary>
    /// 用以展开或关闭监控窗口
    /// </summary>
    public void ShowProfiler()
    {
        // Only shows or hides the panel; sampling continues while it is hidden.
        showCollection = !showCollection;
        ProfilingObject.SetActive(showCollection);
    }

    /// <summary>
    /// 检测程序分配内存
    /// </summary>
    private void AllocatedMemoryTest()
    {
        // Integer division by 1048576 truncates to whole MiB. For example, 157,286,400 bytes gives
        // 150, and 1,572,863 bytes gives 1.
        long nextAllocatedMemory = Profiler.GetTotalAllocatedMemoryLong() / 1048576;
        nowAllocatedMemory = nextAllocatedMemory;

        // A min of zero counts as unset, so the next sample seeds it. After that, a smaller sample
        // lowers min, and a larger one raises max only if it exceeds the current max. Samples 100,
        // 120, 110, 90 give min/max of 100/0, 100/120, 100/120, then 90/120.
        if (minAllocatedMemory == 0)
        {
            minAllocatedMemory = nowAllocatedMemory;
        }
        else if (minAllocatedMemory > nowAllocatedMemory)
        {
            minAllocatedMemory = nowAllocatedMemory;
        }
        else if (minAllocatedMemory < nowAllocatedMemory && maxAllocatedMemory < nowAllocatedMemory)
        {
            maxAllocatedMemory = nowAllocatedMemory;
        }

        txtAllocatedMemory.text = string.Format("程序分配內存: {0} MB  最小:{1} 最大:{2}", 
            nowAllocatedMemory, 
            minAllocatedMemory, 
            maxAllocatedMemory);
    }

    //检验可使用内存
    private void ReservedMemoryTest()
    {
        // Same pattern, applied to the total memory reserved by Unity's allocator.
        long nextReservedMemory = Profiler.GetTotalReservedMemoryLong() / 1048576;
        nowReservedMemory = nextReservedMemory;

        if (minReservedMemory == 0)
        {
            minReservedMemory = nowReservedMemory;
        }
        else if (minReservedMemory > nowReservedMemory)
        {
            minReservedMemory = nowReservedMemory;
        }
        else if (minReservedMemory < nowReservedMemory && maxReservedMemory < nowReservedMemory)
        {
            maxReservedMemory = nowReservedMemory;
        }

        txtReservedMemory.text = string.Format("可使用內存: {0} MB  最小:{1} 最大:{2}", 
            nowReservedMemory,
            minReservedMemory, 
            maxReservedMemory);
    }

    //检验未使用内存
    private void UnusedReservedMemoryTest()
    {
        // Same pattern for reserved but unused memory. A reading of 0 MB leaves min unset, so the
        // next sample reseeds it.
        long nextUnusedReservedMemory = Profiler.GetTotalUnusedReservedMemoryLong() / 1048576;
        nowUnusedReservedMemory = nextUnusedReservedMemory;

        if (minUnusedReservedMemory == 0)
        {
            minUnusedReservedMemory = nowUnusedReservedMemory;
        }
        else if (minUnusedReservedMemory > nowUnusedReservedMemory)
        {
            minUnusedReservedMemory = nowUnusedReservedMemory;
        }
        else if (minUnusedReservedMemory < nowUnusedReservedMemory && maxUnusedReservedMemory < nowUnusedReservedMemory)
        {
            maxUnusedReservedMemory = nowUnusedReservedMemory;
        }

        txtUnusedReservedMemory.text = string.Format("未使用內存: {0} MB  最小:{1} 最大:{2}", 
            nowUnusedReservedMemory,
            minUnusedReservedMemory, 
            maxUnusedReservedMemory);
    }

    //检验GC内存
    private void GCTest()
    {
        // Passing false reads the managed heap size without forcing a collection first.
        long nextManagedMemory = System.GC.GetTotalMemory(false) / 1048576;
        nowManagedMemory = nextManagedMemory;

        if (minManagedMemory == 0)
        {
            minManagedMemory = nowManagedMemory;
        }
        else if (minManagedMemory > nowManagedMemory)
        {
            minManagedMemory = nowManagedMemory;
        }
        else if (minManagedMemory < nowManagedMemory && maxManagedMemory < nowManagedMemory)
        {
            maxManagedMemory = nowManagedMemory;
        }

        txtManagedMemory.text = string.Format("托管內存: {0} MB  最小:{1} 最大:{2}", 
            nowManagedMemory,
            minManagedMemory,
            maxManagedMemory);
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();
        // The flag is set only after base initialization finishes, which enables sampling in
        // CheckMemory.
        isInitialize = true;
    }
}
}
