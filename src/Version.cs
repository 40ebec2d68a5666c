/*
 * Serializable data types for hot-fix updates: a per-platform version manifest, a version with its
 * file bytes and domain, the result of a domain check, and a config holding download URLs, the
 * environment, and local path and file names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;

[Serializable]
public class HotFixVersionData
{
    public HotFixVersion Version;
    public byte[] VersionFile;
    public string Domain;
}
[Serializable]
public class HotFixVersion
{
    public string GameVersion;
    public string Version;
}
[Serializable]
public class HotFixVersionManifest
{
    public HotFixVersion Android;
    public HotFixVersion iOS;
}
[Serializable]
public class CheckHotFixDomain
{
    public bool IsDownLoadHotFixFile;
    public string Domain;
    public HotFixVersion RemoteHotFixVersion;
}
[Serializable]
public class HotFixConfig
{
    public List<ListData> DownloadURLs;
    public Utility.Environment Environment;
    /// <summary>
    /// Application.persistentDataPath is read when a config instance is constructed.
    /// </summary>
    public string PersistentDataPath = Application.persistentDataPath;
    public string RootPath = "HotFix";
    public string Platform = "iOS";
    /// <summary>
    /// 热更代码目录
    /// </summary>
    public string HotFixFolder = "HotUpdate";

    /// <summary>
    /// 热更代码文件
    /// </summary>
    public string HotFixFile = "Game.dll";

    /// <summary>
    /// 热更版本文件
    /// </summary>
    public string HotFixVersionFile = "HotFixVersion.text";
    /// <summary>
    /// These defaults apply only when serialized data does not supply values.
    /// </summary>
    public string VersionsFile = "versions.json";

    [Serializable]
    public class ListData
    {
        public int type;
        public string url;
    }
}
