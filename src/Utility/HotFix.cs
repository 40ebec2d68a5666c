/*
 * Manages a downloadable patch assembly. GetRemoteVersion fetches a JSON manifest and stores the
 * chosen entry in remoteVersion. GetRemoteHotFixFile uses that entry to build the patch URL,
 * downloads the bytes and commits them to persistent storage together with the serialized version.
 * On later launches, GetLocalVersion and GetLocalHotFixFile read these files back. LoadHotFix
 * loads the bytes as an assembly and invokes the entry type named by an assembly attribute.
 * GetRemoteVersion must succeed on the same instance before GetRemoteHotFixFile. Failures are
 * logged and returned as empty data or null bytes, not thrown.
 */
using Cysharp.Threading.Tasks;
using System;
using System.IO;
using System.Text;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.Networking;
using Color = UnityEngine.Debugs.Color;

namespace Utility {
/// <summary>
/// Http(資料/檔案) 連線模組
/// </summary>
public class HotFix
{
    /// <summary>
    /// Timeouts are in seconds: a short limit for the manifest and a longer one for the patch
    /// download.
    /// </summary>
    private const int VersionCheckTimeoutSec = 5;
    private const int DllDownloadTimeoutSec = 60;

    public HotFixConfig HotFixConfig = null;
    private bool isRemoteVersionDownloaded = false;
    private bool isInitialized = false;
    /// <summary>
    /// Set only when a manifest yields an entry with a GameVersion. GetRemoteHotFixFile refuses to
    /// download while it is null or lacks one.
    /// </summary>
    private HotFixVersion remoteVersion;

    public HotFix(HotFixConfig config = null)
    {
        if (config != null)
        {
            Initialize(config);
        }
    }

    /// <summary>
    /// 初始化設定
    /// </summary>
    /// <param name="config"></param>
    public void Initialize(HotFixConfig config)
    {
        this.HotFixConfig = config;
        isInitialized = true;
    }

    /// <summary>
    /// 取得最新的檔案URL及檔名
    /// </summary>
    /// <returns></returns>
    public async UniTask<HotFixVersionData> GetRemoteVersion()
    {
        if (!isInitialized)
        {
            Debugs.StateLog("HotFIx", "This HotFix has not been initialized", Color.RED);
        }

        string domain = Singleton<StaticData>.Inst.Domain;
        isRemoteVersionDownloaded = false;

        // WhenAny over the single request completes with that request; the tuple's result field
        // carries its HotFixVersionData.
        var bothDomainsTask = UniTask.WhenAny(
            RequestRemoteVersion(domain)
        );

        return (await bothDomainsTask).result;
    }

    /// <summary>
    /// 發送請求，取得最新的檔案URL及檔名
    /// </summary>
    /// <returns></returns>
    private async UniTask<HotFixVersionData> RequestRemoteVersion(string domain)
    {
        if (!isInitialized)
        {
            Debugs.StateLog("HotFIx", "This HotFix has not been initialized", Color.RED);
        }

        // Starts empty, so any early return, failed request or caught exception yields an object
        // with no Version. Callers must treat that as no update.
        HotFixVersionData HotFixVersionData = new HotFixVersionData();
        // 取版本 manifest（{"iOS":{...},"Android":{...}}）
        string url = Singleton<StaticData>.Inst.HttpsProtocol + domain + "/" + HotFixConfig.RootPath + "/" + HotFixConfig.VersionsFile;

        Debugs.StateLog("HotFix", "載入熱修復 版本文件 請求 domain: " + url, Color.GREEN);

        try
        {
            using UnityWebRequest webRequest = UnityWebRequest.Get(url);
            webRequest.timeout = VersionCheckTimeoutSec;
            // Polls IsCompleted without calling GetResult, so a failed request is examined through
            // webRequest.result below instead of being thrown here.
            var awaiter = webRequest.SendWebRequest().ToUniTask().GetAwaiter();
            await UniTask.WaitWhile(() =>
            {
                return !awaiter.IsCompleted;
            });

            if (webRequest.result == UnityWebRequest.Result.Success)
            {
                // The first successful response claims the flag, which GetRemoteVersion clears
                // before each fetch. Any later success on the same fetch returns the empty object.
                if (!isRemoteVersionDownloaded)
                {
                    isRemoteVersionDownloaded = true;
                }
                else
                {
                    return HotFixVersionData;
                }

                Debugs.StateLog("HotFix", $"載入熱修復 版本文件 成功 result:{webRequest.result} URL:{url}", Color.GREEN);

                // 版本 JSON：{"iOS":{...},"Android":{...}}
                string versionText = webRequest.downloadHandler.text;
                var manifest = JsonUtility.FromJson<HotFixVersionManifest>(versionText);
                var version = manifest != null ? manifest.iOS : null;

                // 該伺服器沒有本平台的熱更資訊 → 略過熱更
                if (version == null || string.IsNullOrEmpty(version.GameVersion))
                {
                    // Returning here leaves remoteVersion as it was, so GetRemoteHotFixFile acts
                    // only on an entry from an earlier successful manifest.
                    Debugs.StateLog("HotFix", "版本文件無 " + HotFixConfig.Platform + " 熱更資訊，略過:" + versionText, Color.GREEN);
                    return HotFixVersionData;
                }

                // Kept for GetRemoteHotFixFile, which builds the download URL from this entry's
                // GameVersion and Version.
                remoteVersion = version;
                HotFixVersionData.Version = version;
                // Re-serialized to UTF-8 JSON so these exact bytes can become the local version
                // file that GetLocalVersion parses.
                HotFixVersionData.VersionFile = Encoding.UTF8.GetBytes(JsonUtility.ToJson(version));
                HotFixVersionData.Domain = domain;
            }
            else
            {
                Debugs.StateLog("HotFix", $"載入熱修復 版本文件 失敗 request.result:{webRequest.result} URL:{url}", Color.GREEN);
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }

        return HotFixVersionData;
    }

    /// <summary>
    /// 下載最新的熱修復檔案並儲存
    /// </summary>
    /// <param name="versionFile"></param>
    /// <param name="domain"></param>
    /// <param name="cancelToken"></param>
    /// <returns></returns>
    public async UniTask<byte[]> GetRemoteHotFixFile(byte[] versionFile, string domain,
        System.Threading.CancellationToken cancelToken = default)
    {
        if (!isInitialized)
        {
            Debugs.StateLog("HotFIx", "This HotFix has not been initialized", Color.RED);
        }

        byte[] bytes = null;//檔案二進位暫存變數
        // Both paths are PersistentDataPath/HotFixFolder/name. GetLocalVersion and
        // GetLocalHotFixFile build the same paths, so the layout must change in all three places
        // together.
        string hotFixPath = HotFixConfig.PersistentDataPath + "/" + HotFixConfig.HotFixFolder + "/" + HotFixConfig.HotFixFile;
        string versionPath = HotFixConfig.PersistentDataPath + "/" + HotFixConfig.HotFixFolder + "/" + HotFixConfig.HotFixVersionFile;

        if (remoteVersion == null || string.IsNullOrEmpty(remoteVersion.GameVersion))
        {
            Debugs.StateLog("HotFix", "尚未取得遠端版本資訊，不下載熱更檔案", Color.RED);
            return bytes;
        }

        // The patch URL nests GameVersion, Platform and Version under RootPath, followed by the
        // file name.
        string url = Singleton<StaticData>.Inst.HttpsProtocol + domain + "/" + HotFixConfig.RootPath + "/" + remoteVersion.GameVersion + "/" + HotFixConfig.Platform + "/" + remoteVersion.Version + "/" + HotFixConfig.HotFixFile;

        try
        {
            using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
            {
                webRequest.timeout = DllDownloadTimeoutSec;

                // The token is passed to the conversion so cancellation can also end the polling
                // wait.
                var awaiter = webRequest.SendWebRequest().ToUniTask(cancellationToken: cancelToken).GetAwaiter();
                await UniTask.WaitWhile(() =>
                {
                    return !awaiter.IsCompleted;
                });

                if (webRequest.result == UnityWebRequest.Result.Success)
                {
                    
                    Debugs.StateLog("HotFix", "下載熱修復檔案成功", Color.GREEN);
                    Debugs.Log("Save_熱更路徑:" + hotFixPath, Color.ORANGE);
                    Debugs.Log("Save_版本路徑:" + versionPath, Color.ORANGE);
                    
                    bytes = webRequest.downloadHandler.data;

                    // Bytes are returned only when both files were committed. A failed commit
                    // returns null even though the download itself succeeded.
                    if (!CommitHotFixFiles(hotFixPath, bytes, versionPath, versionFile))
                    {
                        bytes = null;
                    }
                }
                else
                {
                    Debugs.StateLog("HotFix", $"下載熱修復檔案失敗 request.result:{webRequest.result}", Color.GREEN);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }

        return bytes;
    }

    /// <summary>
    /// 取得本機端版本檔案回傳
    /// </summary>
    /// <returns></returns>
    public HotFixVersion GetLocalVersion()
    {
        if (!isInitialized)
        {
            Debugs.StateLog("HotFIx", "This HotFix has not been initialized", Color.RED);
        }

        string versionPath = HotFixConfig.PersistentDataPath + "/" + HotFixConfig.HotFixFolder + "/" + HotFixConfig.HotFixVersionFile;

        // With no saved version file, the defaults 0.0.0 and 0 are returned. A read or parse
        // exception is logged, and the fresh empty HotFixVersion is returned.
        FileInfo fileInfo = new FileInfo(versionPath);
        HotFixVersion info = new HotFixVersion();

        try
        {
            if (fileInfo.Exists) //本機有新版檔案
            {
                FileStream stream = new FileStream(versionPath, FileMode.Open);
                StreamReader reader = new StreamReader(stream);
                string fileData = reader.ReadToEnd();
                stream.Close();
                reader.Close();

                info = JsonUtility.FromJson<HotFixVersion>(fileData);
            }
            else //沿用原始檔案
            {
                info.GameVersion = "0.0.0";
                info.Version = "0";
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }

        return info;
    }

    /// <summary>
    /// 取得本機端熱修復檔案
    /// </summary>
    /// <returns></returns>
    public byte[] GetLocalHotFixFile()
    {
        if (!isInitialized)
        {
            Debugs.StateLog("HotFIx", "This HotFix has not been initialized", Color.RED);
        }

        string hotFixPath = HotFixConfig.PersistentDataPath + "/" + HotFixConfig.HotFixFolder + "/" + HotFixConfig.HotFixFile;

        byte[] bytes = null;
        FileInfo fileInfo = new FileInfo(hotFixPath);

        //無熱修復dll時，使用APP內建dll
        if (!fileInfo.Exists)
        {
            // Null tells callers to keep the assembly built into the app; LoadHotFix treats null
            // as nothing to load.
            return bytes;
        }

        //讀取 dll file 的流
        using FileStream stream = new FileStream(hotFixPath, FileMode.Open, FileAccess.Read);
        bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        stream.Close();

        return bytes;
    }

    /// <summary>
    /// HybridCLR 載入熱更程式集
    /// </summary>
    /// <param name="bytes"></param>
    public void LoadHotFix(byte[] bytes)
    {
        if (!isInitialized)
        {
            Debugs.StateLog("HotFIx", "This HotFix has not been initialized", Color.RED);
        }

        // Null or empty bytes mean there is no patch, so the method returns without loading
        // anything.
        if (bytes == null || bytes.Length == 0)
        {
            Debugs.StateLog("HotFix", "熱更檔案為空值（無遠端/本地 HotUpdate DLL，略過）", Color.GREEN);
            return;
        }

        System.Reflection.Assembly asm;
        try
        {
            // If loading fails, the method returns before the entry lookup, so no patch code runs.
            asm = System.Reflection.Assembly.Load(bytes);
        }
        catch (Exception ex)
        {
            // AOT metadata 未補齊 → 下載的 HotUpdate.dll 無法載入
            Debugs.StateLog("HotFix", $"Assembly.Load 失敗（AOT metadata 未補齊？）：{ex}", Color.RED);
            return;
        }

        Debugs.StateLog("HotFix", "載入 HybridCLR 熱更 DLL 成功", Color.GREEN);

        // 補丁 DLL 自帶入口（無固定類型名，用反射）
        InvokeHotUpdateEntry(asm);
    }

    /// <summary>補丁 DLL 透過 [assembly: HotUpdate.HotUpdateBootstrap(typeof(X))] 標示入口，由 loader 反射呼叫</summary>
    private static void InvokeHotUpdateEntry(System.Reflection.Assembly hotUpdateAsm)
    {
        try
        {
            // The attribute type is looked up by full name inside the patch assembly, so that
            // assembly must define both the attribute and the entry type. A missing attribute
            // type, attribute instance or Type value makes the call a silent no-op.
            var attrType = hotUpdateAsm.GetType("HotUpdate.HotUpdateBootstrapAttribute");
            if (attrType == null) return;
            var attrs = hotUpdateAsm.GetCustomAttributes(attrType, false);
            if (attrs == null || attrs.Length == 0) return;

            var t = attrType.GetProperty("Type").GetValue(attrs[0]) as Type;
            if (t == null) return;

            // Only a public static parameterless Run is invoked; if there is none, nothing
            // happens. Exceptions thrown by Run arrive wrapped by reflection and are logged below.
            var run = t.GetMethod("Run", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            run?.Invoke(null, null);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    private bool CommitHotFixFiles(string hotFixPath, byte[] hotFixBytes, string versionPath, byte[] versionBytes)
    {
        if (!isInitialized)
        {
            Debugs.StateLog("HotFIx", "This HotFix has not been initialized", Color.RED);
        }

        // Both payloads must be non-empty, so a patch is never stored without its version file.
        if (hotFixBytes == null || hotFixBytes.Length == 0 || versionBytes == null || versionBytes.Length == 0)
        {
            Debugs.StateLog("HotFix", "熱修復檔案或版本文件為空，不寫入", Color.RED);
            return false;
        }

        // Each file is first written beside its target with a .tmp suffix, so a failed write
        // leaves the existing pair untouched.
        string tempHotFixPath = hotFixPath + ".tmp";
        string tempVersionPath = versionPath + ".tmp";
        bool hotFixReplaced = false;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(hotFixPath));
            Directory.CreateDirectory(Path.GetDirectoryName(versionPath));

            File.WriteAllBytes(tempHotFixPath, hotFixBytes);
            File.WriteAllBytes(tempVersionPath, versionBytes);

            ReplaceFile(tempHotFixPath, hotFixPath);
            // Once this flag is set, the old patch is gone. If the version swap then fails, both
            // targets are deleted below so the patch and version file cannot disagree.
            hotFixReplaced = true;
            ReplaceFile(tempVersionPath, versionPath);

            return true;
        }
        catch (Exception ex)
        {
            Debugs.StateLog("HotFix", $"儲存熱修復檔案失敗，沿用現有檔案:{ex}", Color.RED);
            DeleteFileQuietly(tempHotFixPath);
            DeleteFileQuietly(tempVersionPath);

            // Removing both targets sends the next launch back to the built-in assembly and
            // version 0.0.0, not to a mismatched pair.
            if (hotFixReplaced)
            {
                DeleteFileQuietly(hotFixPath);
                DeleteFileQuietly(versionPath);
            }

            return false;
        }
    }

    /// <summary>
    /// The target is deleted first because the two-argument File.Move throws when the destination
    /// exists. Between the two calls, the target briefly does not exist.
    /// </summary>
    private static void ReplaceFile(string tmpPath, string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(tmpPath, path);
    }

    /// <summary>
    /// Used in cleanup paths where a failed delete must not replace the original error, so it only
    /// logs.
    /// </summary>
    private static void DeleteFileQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Debugs.StateLog("HotFix", "刪除檔案失敗:" + path + " " + ex.Message, Color.RED);
        }
    }
}
}
