/*
 * Downloads the remote Config.json text for the domain held in StaticData. GetRemoteVersion awaits
 * RequestRemoteVersion, which builds the URL and sends the request. Any failure, whether a
 * non-success result or an exception, comes back as an empty string rather than an error.
 * VersionData and ConfigInfo are serializable shapes for a Version string and an int SkillTest.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Utility.Extensions;
using Utility.Singleton;
using static Utility.Extensions.ExtensionMethods;

namespace Utility
{
    /// <summary>
    /// 版本
    /// <para>  進入遊戲時使用，提供外部存之後比對遠端版本檔的方法</para>
    /// </summary>
    public class Version
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// 讀取遠端 Config.json 內容
        /// </summary>
        public async UniTask<string> GetRemoteVersion()
        {
            var domain = Singleton<StaticData>.Inst.Domain;

            var dataList = new List<UniTask<string>>();

            var task = RequestRemoteVersion(domain);
            dataList.Add(task);

            // With one task in the list, WhenAny simply waits for it, and Item2 of the returned
            // tuple is that task's string.
            var result = await UniTask.WhenAny(dataList);
            return result.Item2;
        }

        /// <summary>
        /// 返回Config內容
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        async UniTask<string> RequestRemoteVersion(string domain)
        {
            var url = Singleton<StaticData>.Inst.HttpsProtocol + domain + "/Config.json";

            // Stays empty unless the request succeeds, so callers must treat an empty string as
            // failure.
            string remoteData = "";

            try
            {
                using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
                {
                    var awaiter = webRequest.SendWebRequest().ToUniTask().GetAwaiter();

                    // Polls the awaiter's IsCompleted once per frame until the request finishes;
                    // the outcome is then read from webRequest.result.
                    await UniTask.WaitWhile(() => !awaiter.IsCompleted);

                    if (webRequest.result == UnityWebRequest.Result.Success)
                    {
                        remoteData = webRequest.downloadHandler.text;
                    }
                }
            }
            catch (Exception e)
            {
                // The error is only logged, and remoteData is still returned empty.
                Debug.LogWarning("[Version] 讀取遠端版本失敗：" + e.GetType().Name + " " + e.Message);
            }
            return remoteData;
        }
    }

    /// <summary>
    /// 版本號檔案
    /// </summary>
    [Serializable]
    public class VersionData
    {
        public ConfigInfo Config;
    }

    /// <summary>
    /// 版本號檔案
    /// </summary>
    [Serializable]
    public class ConfigInfo
    {
        public string Version;
        public int SkillTest;
    }
}
