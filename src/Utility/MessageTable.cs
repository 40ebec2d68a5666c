/*
 * Loads localized message rows and hands them to LocalizationMGR once Unity Localization has
 * initialized. SaveData is async and reports through cb. It passes false when initialization
 * throws, the input is empty, the parse fails, or the parsed list is empty. It passes true only
 * after LocalizationMGR.Initialize completes. JSON deserialization runs on the thread pool.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class MessageTable : MonoBehaviour
    {
        private readonly List<MessageClass> _localizationData = new List<MessageClass>();

        private static bool _addrExceptionHooked;

        private void Awake()
        {
        }

        public async UniTaskVoid SaveData(string data, Action<bool> cb)
        {
            // Localization 初期化に失敗した場合は呼び出し元に失敗を伝える。
            try
            {
                // Awaiting this first means no override is applied before LocalizationSettings is
                // ready.
                await LocalizationSettings.InitializationOperation.Task;
            }
            catch (Exception task)
            {
                Debug.LogError($"[Loc] Initialization failed: {task}");
                cb?.Invoke(false);
                return;
            }

            if (string.IsNullOrWhiteSpace(data))
            {
                Debug.LogError("[MessageTable] Empty json string.");
                cb?.Invoke(false);
                return;
            }

            try
            {
                // JSON 解析はメインスレッドを塞がないようスレッドプールで行う。
                List<MessageParse> parsedList = await UniTask.RunOnThreadPool(() =>
                    TableJson.DeserializeList<MessageParse>(data, "Message"));

                if (parsedList == null || parsedList.Count == 0)
                {
                    Debug.LogError("[MessageTable] JSON parsed but empty list.");
                    cb?.Invoke(false);
                    return;
                }

                // 解析に成功してからバッファをクリアする
                _localizationData.Clear();
                // Clearing only after a successful, non-empty parse lets a failed reload keep the
                // previous entries. Rows without Setting are skipped, and a row with no MESSAGE_ID
                // takes the wrapper's ID so every entry has a key.
                foreach (var item in parsedList)
                {
                    if (item?.Setting == null) continue;

                    if (string.IsNullOrEmpty(item.Setting.MESSAGE_ID))
                        item.Setting.MESSAGE_ID = item.ID.ToString();
                    _localizationData.Add(item.Setting);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MessageTable] JSON Parse Error: {ex}");
                cb?.Invoke(false);
                return;
            }

            // Overrides are set before Initialize, and the true result is sent only from
            // Initialize's completion callback.
            MonoSingleton<LocalizationMGR>.Inst.SetStringOverrides(_localizationData);
            MonoSingleton<LocalizationMGR>.Inst.Initialize(() =>
            {
                cb?.Invoke(true);
            });
        }
    }

    [Serializable]
    public class MessageParse
    {
        public string ID;
        public MessageClass Setting;
    }

    [Serializable]
    public class MessageClass
    {
        public string MESSAGE_ID;
        /// <summary>
        /// Each row holds one text per language column: TW, EN and CN.
        /// </summary>
        public string LANGUAGE_TYPE_TW;
        public string LANGUAGE_TYPE_EN;
        public string LANGUAGE_TYPE_CN;
    }
}
