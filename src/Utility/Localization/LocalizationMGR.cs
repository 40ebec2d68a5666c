/*
 * Manages a persistent singleton that loads a Unity Localization string table and asset table for
 * the selected locale, answers string and asset lookups from them, and lets externally supplied
 * override messages take precedence over table strings. Initialize must run first. It waits for
 * the localization system, sorts the locales, loads overrides from a JSON file in
 * persistentDataPath, builds a key index, requests both tables and subscribes to locale changes. A
 * locale change reloads both tables, and a counter of pending reloads blocks further table or
 * language switches until they finish. Completion callbacks discard tables whose locale no longer
 * matches the selected one. Returned strings pass through a shared post-process that turns "/n"
 * into newlines and, for zh/ja/ko locales, spaces into no-break spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.U2D;
using Utility.Singleton;
using Object = UnityEngine.Object;


namespace Utility.Localization
{
    public class LocalizationMGR : MonoSingleton<LocalizationMGR>
    {
        /// <summary>
        /// Suffixes are appended to resource names by the Current*Suffix properties; VideoSuffixEN
        /// is also returned as the image suffix for en and es-ES.
        /// </summary>
        public const string VoiceSuffixCN = "_CN";
        public const string VoiceSuffixJP = "_JP";
        public const string VoiceSuffixEN = "_EN";
        public const string VideoSuffixZH = "_zh";
        public const string VideoSuffixEN = "_en";

        // 初始化完成
        private bool _isInitialized = false;

        /// <summary>
        /// 初始化是否完成
        /// </summary>
        public bool InitializeCompleted
        {
            get
            {
                // The flag alone is not enough, because InitializeAsync sets it before either
                // table has arrived through its Completed callback; string lookups return empty
                // until both tables are present.
                return
                    _isInitialized &&
                    _currentStringTable != null && _currentAssetTable != null;
            }
        }

        public bool IsStringTableReady => _currentStringTable != null;
        public bool IsAssetTableReady => _currentAssetTable != null;

        /// <summary>
        /// 初始化是否完成
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Default table names; SetStringTable and SetAssetTable replace them, and every reload,
        /// including those on locale change, requests whatever name is stored here.
        /// </summary>
        private string _currentStringTableName = "LobbyStringTable";

        /// <summary>
        /// Assigned only by OnLoadStringTableCompleted, and only with a table whose locale matches
        /// the selected locale at that moment.
        /// </summary>
        private StringTable _currentStringTable;

        private string _currentAssetTableName = "LobbyAssetTable";

        private AssetTable _currentAssetTable;

        // 換字串表計數器
        private int _changingCount = 0;

        // 是否已訂閱語系變更事件
        private bool _eventsHooked;

        // 字串覆蓋資料
        private List<MessageClass> _overrideData;

        // 字串覆蓋索引表（MESSAGE_ID → 資料）
        private Dictionary<string, MessageClass> _overrideMap;

        /// <summary>
        /// 換字串表是否完成
        /// </summary>
        public bool ChangeCompleted => _changingCount <= 0;

        /// <summary>
        /// 設定字串表名稱
        /// </summary>
        /// <param name="name"></param>
        public void SetStringTable(string name)
        {
            // Rejected while any reload is pending or before initialization succeeded; a rejected
            // name is not queued, so callers must retry once ChangeCompleted is true.
            if (_changingCount > 0 || !_isInitialized)
            {
                return;
            }

            // Requesting the current name again issues no reload.
            if (_currentStringTableName == name)
            {
                return;
            }

            // The name is stored before the load because ChangeStringTable reads the field rather
            // than taking a parameter.
            _currentStringTableName = name;
            ChangeStringTable();
        }

        public void SetAssetTable(string name)
        {
            if (_changingCount > 0 || !_isInitialized)
            {
                return;
            }

            if (_currentAssetTableName == name)
            {
                return;
            }

            _currentAssetTableName = name;
            ChangeAssetTable();
        }

        /// <summary>
        /// 設置語系
        /// </summary>
        /// <param name="localeID"></param>
        public void SetLanguage(int localeID)
        {
            if (_changingCount > 0 || !_isInitialized)
            {
                return;
            }

            // The index refers to the locale list as sorted during initialization, so it matches
            // indices saved and reapplied by ApplySavedLocaleEarly.
            if (localeID < 0 || localeID >= LocalizationSettings.AvailableLocales.Locales.Count)
            {
                return;
            }

            // Skipping the same locale avoids firing SelectedLocaleChanged, whose handler would
            // reload both tables.
            if (LocalizationSettings.SelectedLocale == LocalizationSettings.AvailableLocales.Locales[localeID])
            {
                return;
            }

            // The assignment raises SelectedLocaleChanged, and OnSelectedLocaleChanged then
            // reloads both tables for the new locale.
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[localeID];
        }

        /// <summary>
        /// 在 Localization 初始化完成後，先套用存檔中的語系，並載入持久化的字串覆蓋
        /// </summary>
        /// <param name="savedLanguage"></param>
        public async void ApplySavedLocaleEarly(int savedLanguage)
        {
            await LocalizationSettings.InitializationOperation;
            // Sorted the same way as in InitializeAsync so savedLanguage indexes the same order;
            // unlike SetLanguage this path ignores the changing and initialized guards.
            LocalizationSettings.AvailableLocales.Locales.Sort();
            if (savedLanguage >= 0 && savedLanguage < LocalizationSettings.AvailableLocales.Locales.Count)
            {
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[savedLanguage];
            }

            // 等持久化覆蓋檔讀完才 build
            await LoadPersistedOverridesAsync();
            // If SetStringOverrides already supplied data, LoadPersistedOverridesAsync returned at
            // once and the map is rebuilt from that newer data.
            BuildOverrideMap();
        }

        /// <summary>
        /// 取得本地化字串
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetLocalizedString(string key)
        {
            // The key "-1" always yields an empty string, without consulting overrides or the
            // table.
            if (key == "-1")
            {
                return "";
            }

            // An override beats the table; null here means the key has no override text for the
            // current locale.
            var overrideText = TryGetOverride(key);
            if (overrideText != null)
            {
                return overrideText;
            }

            // Falls back to the current string table, which yields an empty string until both
            // tables have loaded.
            return GetLocalizedString(key, _currentStringTable);
        }

        /// <summary>
        /// 當前 locale 有覆蓋字串就回，否則回 null
        /// 讓呼叫端退到 string table。
        /// </summary>
        private string TryGetOverride(string key)
        {
            if (_overrideMap == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            if (!_overrideMap.TryGetValue(key, out var msg) || msg == null)
            {
                return null;
            }

            // With no selected locale the code is null, and SelectByLocale then takes its default
            // branch and reads the TW field.
            var locale = LocalizationSettings.SelectedLocale?.Identifier.Code;
            var text = SelectByLocale(msg, locale);
            // 該語系沒填 → 退回 null，讓呼叫端走 string table
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // Override text gets the same post-processing as table text, so both kinds render
            // alike.
            return PostProcessText(text);
        }

        /// <summary>
        /// 全部字串的最後共用處理
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static string PostProcessText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // 換行控制字元共用一處處理，不要讓每個讀字串的地方自己做
            text = text.Replace("/n", "\n");

            // CJK 排版：每個半形空格轉成 NO-BREAK SPACE（U+00A0）
            if (!ShouldGlueSpaces())
            {
                return text;
            }

            return text.Replace(' ', '\u00A0');
        }

        /// <summary>
        /// 是否套用 CJK「空格黏字」排版。
        /// 空格→NBSP 只給 CJK 語系（zh/ja/ko）。
        /// </summary>
        private static bool ShouldGlueSpaces()
        {
            return IsCjkLocale;
        }

        /// <summary>
        /// 當前 locale 是否為 CJK（zh/ja/ko）。
        /// </summary>
        public static bool IsCjkLocale
        {
            get
            {
                var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
                // Prefix matching means "zh-Hans", "zh-Hant", "ja" and any "ko-" variant all count
                // as CJK.
                return !string.IsNullOrEmpty(code)
                       && (code.StartsWith("zh") || code.StartsWith("ja") || code.StartsWith("ko"));
            }
        }

        /// <summary>
        /// 取得本地化字串
        /// 指定字串表
        /// </summary>
        /// <param name="key"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public string GetLocalizedString(string key, StringTable table)
        {
            if (InitializeCompleted)
            {
                // 繁中語系有長文字會露出 "/n" 文字，但沒改到的地方可以在這裡做最後共用處理
                return PostProcessText(table.GetEntry(key)?.GetLocalizedString()) ?? string.Empty;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 取得本地化字串並套入參數
        /// </summary>
        public string GetLocalizedStringFormat(string key, params object[] args)
        {
            // The text is looked up, override-checked and post-processed before formatting, so
            // arguments are inserted into the final display text.
            return FormatNamed(GetLocalizedString(key), args);
        }

        /// <summary>
        /// 以參數替換字串中的 {0}/{1} 佔位符；非數字的 {} 依出現順序吃參數，越界的佔位符原樣保留。
        /// </summary>
        public static string FormatNamed(string format, params object[] args)
        {
            if (string.IsNullOrEmpty(format))
            {
                return string.Empty;
            }

            if (args == null || args.Length == 0)
            {
                return format;
            }

            // seq advances on every brace match, numbered or not. For "{} and {1} and {}" with
            // args [a, b]: the first {} takes index 0 (a), {1} takes b, and the last {} takes
            // index 2, which is out of range and so stays as "{}".
            var seq = 0; // 純 {} 依出現順序吃參數
            return Regex.Replace(format, @"\{([^{}]*)\}", match =>
            {
                // Content that parses as an integer is used as the index, so "{-1}" parses to -1
                // and is then kept unchanged by the range check.
                int idx = int.TryParse(match.Groups[1].Value, out var n) ? n : seq;
                seq++;
                if (idx < 0 || idx >= args.Length)
                {
                    return match.Value; // 越界原樣保留
                }

                // A null argument is inserted as an empty string rather than the text "null".
                return args[idx]?.ToString() ?? string.Empty;
            });
        }

        /// <summary>
        /// 取得本地化物件
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        [Obsolete("WaitForCompletion 會同步阻塞主執行緒，遠端 bundle 未就緒時開面板當場凍住、console 一行錯誤都沒有。請改用 GetLocalizedAssetAsync。", error: true)]
        public TObject GetLocalizedAsset<TObject>(string key) where TObject : Object
        {
            // Obsolete with error set to true, so any call to this overload fails to compile;
            // GetLocalizedAssetAsync is the replacement.
            return GetLocalizedAsset<TObject>(key, _currentAssetTable);
        }

        /// <summary>
        /// 取得本地化物件
        /// 指定資產表
        /// </summary>
        /// <param name="key"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        [Obsolete("WaitForCompletion 會同步阻塞主執行緒，遠端 bundle 未就緒時開面板當場凍住、console 一行錯誤都沒有。請改用 GetLocalizedAssetAsync。", error: true)]
        public TObject GetLocalizedAsset<TObject>(string key, AssetTable table) where TObject : Object
        {
            if (table == null)
            {
                return null;
            }

            try
            {
                // WaitForCompletion blocks the calling thread until the asset operation finishes.
                return table.GetAssetAsync<TObject>(key).WaitForCompletion();
            }
            // 缺 location 的 InvalidKeyException 在這裡攔掉並補上 key 一起報錯。
            catch (UnityEngine.AddressableAssets.InvalidKeyException e)
            {
                Debug.LogError($"[LocalizationMGR] 在地化資產缺 Addressables location，key={key}：{e.Message}");
                return null;
            }
        }

        /// <summary>
        /// 在地化資產的非阻塞版本：
        /// onLoaded 在 handle Completed 時才回呼（handle 已完成會直接呼叫），失敗時回 null；
        /// 缺 location 的 InvalidKeyException 在這裡被吞掉並 LogError（含 key）。
        /// 資產表尚未載入時直接回 null。
        /// </summary>
        public void GetLocalizedAssetAsync<TObject>(string key, Action<TObject> onLoaded) where TObject : Object
        {
            if (_currentAssetTable == null)
            {
                // Without a loaded asset table the callback receives null synchronously, before
                // this method returns.
                onLoaded?.Invoke(null);
                return;
            }

            try
            {
                var handle = _currentAssetTable.GetAssetAsync<TObject>(key);
                // An already finished handle invokes the callback inside this call; otherwise it
                // fires later on Completed. In both cases a non-succeeded status delivers null.
                if (handle.IsDone)
                {
                    onLoaded?.Invoke(handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null);
                }
                else
                {
                    handle.Completed += h => onLoaded?.Invoke(
                        h.Status == AsyncOperationStatus.Succeeded ? h.Result : null);
                }
            }
            // 缺 location 的 InvalidKeyException 在這裡吞掉並 Log，key 才知道是誰打錯。
            catch (UnityEngine.AddressableAssets.InvalidKeyException e)
            {
                Debug.LogError($"[LocalizationMGR] 在地化資產缺 Addressables location，key={key}：{e.Message}");
                onLoaded?.Invoke(null);
            }
        }

        /// <summary>
        /// 當前圖片語言後綴
        /// </summary>
        public string CurrentImageSuffix
        {
            get
            {
                var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
                // For example, "zh-Hans" gives "_cn", "en" or "es-ES" give "_en", and any other
                // code, including "zh-Hant", "ja" or a null code, gives "_tw".
                return code switch
                {
                    "zh-Hans" => "_cn",
                    // 西班牙語 UI 素材直接沿用英文版
                    "en" or "es-ES" => VideoSuffixEN,
                    _ => "_tw"
                };
            }
        }

        /// <summary>
        /// 當前語音後綴
        /// </summary>
        public string CurrentVoiceSuffix
        {
            get
            {
                var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
                // Only "en" maps to _EN; every other locale, zh-Hans included, gets _JP.
                return code == "en" ? VoiceSuffixEN : VoiceSuffixJP; 
            }
        }

        /// <summary>
        /// 當前影片語言後綴
        /// </summary>
        public string CurrentVideoSuffix
        {
            get
            {
                var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
                // Only "en" maps to _en; every other locale, including a null code, gets _zh.
                return code == "en" ? VideoSuffixEN : VideoSuffixZH;
            }
        }

        /// <summary>
        /// 取出本地化圖集 Sprite
        /// 根據當前語言自動組合圖集中的 Sprite 名稱後綴並取出
        /// </summary>
        /// <param name="atlas">目標 SpriteAtlas</param>
        /// <param name="baseName">Sprite 基礎名稱</param>
        /// <param name="fallbackSuffix">當找不到對應語言圖片時的後備後綴（預設 _tw）</param>
        /// <returns>對應語言的 Sprite，找不到時回傳 fallback 的 Sprite 或 null</returns>
        public Sprite GetLocalizedAtlasSprite(SpriteAtlas atlas, string baseName, string fallbackSuffix = "_tw")
        {
            if (atlas == null)
            {
                return null;
            }
            
            // For example, baseName "btn_start" under zh-Hans tries "btn_start_cn" first, then
            // "btn_start_tw" if that sprite is absent.
            Sprite result = atlas.GetSprite(baseName + CurrentImageSuffix);

            // 如果找不到對應語言的圖片，使用 fallback 後綴
            if (result == null)
            {
                result = atlas.GetSprite(baseName + fallbackSuffix);
            }

            return result;
        }

        /// <summary>
        /// 取得字串表
        /// </summary>
        /// <param name="name"> 字串表 名稱 </param>
        /// <returns></returns>
        [Obsolete("WaitForCompletion 會同步阻塞主執行緒（症狀同 GetLocalizedAsset）。取單筆字串請用 GetLocalizedString；真的需要整張表請走 LocalizationSettings.StringDatabase.GetTableAsync(name).Completed 回呼。", error: true)]
        public StringTable GetStringTable(string name)
        {
            return LocalizationSettings.StringDatabase
                .GetTableAsync(name).WaitForCompletion();
        }

        /// <summary>
        /// 取得資產表
        /// </summary>
        /// <param name="key"> 資產表 名稱 </param>
        /// <returns></returns>
        [Obsolete("WaitForCompletion 會同步阻塞主執行緒（症狀同 GetLocalizedAsset）。取單筆資產請用 GetLocalizedAssetAsync；真的需要整張表請走 LocalizationSettings.AssetDatabase.GetTableAsync(key).Completed 回呼。", error: true)]
        public AssetTable GetAssetTable(string key)
        {
            return LocalizationSettings.AssetDatabase
                .GetTableAsync(key).WaitForCompletion();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="cb"> 初始化完成後的回呼 </param>
        public void Initialize(Action cb)
        {
            // Fire-and-forget: cb runs exactly once from the finally block, whether initialization
            // succeeded or threw.
            InitializeAsync(cb).Forget();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="cb"> 初始化完成後的回呼 </param>
        /// <returns></returns>
        private async UniTaskVoid InitializeAsync(Action cb)
        {
            try
            {
                await LocalizationSettings.InitializationOperation;
                // Sorting fixes the index order that SetLanguage and ApplySavedLocaleEarly rely
                // on.
                LocalizationSettings.AvailableLocales.Locales.Sort();

                // 持久化覆蓋讀完才 build
                await LoadPersistedOverridesAsync();
                // The override map is ready before the tables arrive, so early lookups already see
                // overrides.
                BuildOverrideMap();

                // The initial loads share the callbacks used by later reloads and therefore pass
                // the same locale check. They are not counted in _changingCount, so
                // ChangeCompleted can be true while they are still loading; InitializeCompleted
                // covers that gap.
                LocalizationSettings.StringDatabase.GetTableAsync(_currentStringTableName).Completed += OnLoadStringTableCompleted;
                LocalizationSettings.AssetDatabase.GetTableAsync(_currentAssetTableName).Completed += OnLoadAssetTableCompleted;

                // Guards against subscribing the handler twice if Initialize is called again.
                if (!_eventsHooked)
                {
                    _eventsHooked = true;
                    LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
                }

                // Reached only if every step above succeeded; otherwise the flag stays false and
                // the Set* methods ignore all calls.
                _isInitialized = true;
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so startup continues and lookups
                // return empty strings.
                Debug.LogError($"[LocalizationMGR] Initialize 失敗（開機續跑，字串走 fallback）：{e}");
            }
            finally
            {
                cb?.Invoke();
            }
        }

        /// <summary>
        /// 語系變更時重新載入字串表與資產表
        /// </summary>
        private void OnSelectedLocaleChanged(Locale locale)
        {
            // Both reloads use the stored table names, and each one increments _changingCount
            // until its load ends.
            ChangeStringTable();
            ChangeAssetTable();
        }

        /// <summary>
        /// 設置字串表的覆蓋資料（重複 name 後者優先），
        /// 同時寫入持久化覆蓋檔，下次開機尚未連線也能看到覆蓋字串。
        /// </summary>
        public void SetStringOverrides(List<MessageClass> data)
        {
            // Keeps the caller's list reference; the map is rebuilt immediately so the next lookup
            // uses the new data, and persistence works on its own copy.
            _overrideData = data;
            BuildOverrideMap();
            PersistOverrides(data);
            ApplyOverridesToCurrent();
        }

        /// <summary>
        /// 建立覆蓋的索引表（重複 name 後者優先）。
        /// </summary>
        private void BuildOverrideMap()
        {
            if (_overrideData == null)
            {
                _overrideMap = null;
                return;
            }

            // Later entries with the same MESSAGE_ID overwrite earlier ones, so [A:v1, A:v2] maps
            // A to v2; null entries and empty IDs are skipped.
            var map = new Dictionary<string, MessageClass>(_overrideData.Count);
            foreach (var msg in _overrideData)
            {
                if (msg == null || string.IsNullOrEmpty(msg.MESSAGE_ID))
                {
                    continue;
                }

                map[msg.MESSAGE_ID] = msg;
            }

            _overrideMap = map;
        }

        /// <summary>
        /// 根據索引取得語言類型
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string GetLanguageType(int index)
        {
            string languageItem = "";
            // Only indices 0 to 2 map to a string-table key; any other index returns an empty
            // string.
            switch (index)
            {
                case 0:
                    languageItem = "372"; //繁體中文
                    break;
                case 1:
                    languageItem = "7001"; //简体中文
                    break;
                case 2:
                    languageItem = "7002"; //English
                    break;
            }

            if (!string.IsNullOrEmpty(languageItem))
            {
                return GetLocalizedString(languageItem);
            }

            return "";
        }

        protected override string GetSingletonName()
        {
            return "LocalizationMGR";
        }

        protected override bool IsDestroyOnLoad()
        {
            return false;
        }

        /// <summary>
        /// 加载字串表完成
        /// </summary>
        /// <param name="obj"></param>
        private void OnLoadStringTableCompleted(AsyncOperationHandle<StringTable> obj)
        {
            // A failed or empty load leaves the current table as it was.
            if (obj.Status != AsyncOperationStatus.Succeeded || obj.Result == null)
            {
                return;
            }

            // handle 回呼可能來自舊請求，必須比對當前語系，
            // 否則舊語系的表會把已經換成新語系的 _currentStringTable 蓋回去。
            var current = LocalizationSettings.SelectedLocale;
            // A callback from an older request carries the old locale and is dropped. With no
            // selected locale, any table is accepted.
            if (current != null && obj.Result.LocaleIdentifier != current.Identifier)
            {
                return;
            }

            _currentStringTable = obj.Result;
            ApplyOverridesToCurrent();
        }

        /// <summary>
        /// 加载物件表完成
        /// </summary>
        /// <param name="obj"></param>
        private void OnLoadAssetTableCompleted(AsyncOperationHandle<AssetTable> obj)
        {
            if (obj.Status == AsyncOperationStatus.Succeeded && obj.Result != null)
            {
                // 舊請求的回呼不可蓋掉已換成新語系的 _currentAssetTable。
                var current = LocalizationSettings.SelectedLocale;
                // The same locale check as for string tables; a failed load is ignored without
                // touching the current asset table.
                if (current != null && obj.Result.LocaleIdentifier != current.Identifier)
                {
                    return;
                }

                _currentAssetTable = obj.Result;
            }
        }

        /// <summary>
        /// 字串覆蓋的持久化檔名
        /// </summary>
        private const string OverrideFileName = "loc_string_override.json";

        /// <summary>
        /// 把覆蓋字串寫進 Application.persistentDataPath，JSON 序列化與寫檔丟到執行緒池。
        /// </summary>
        /// <param name="data"></param>
        private void PersistOverrides(List<MessageClass> data)
        {
            if (data == null)
            {
                return;
            }

            // The path is resolved before switching threads. The list copy shields serialization
            // from later changes to the caller's list, though the MessageClass elements are still
            // shared.
            var path = Path.Combine(Application.persistentDataPath, OverrideFileName);
            var snapshot = new List<MessageClass>(data);
            UniTask.RunOnThreadPool(() =>
            {
                try
                {
                    // The whole file is rewritten on each call; any I/O or serialization error is
                    // only logged.
                    File.WriteAllText(path, JsonConvert.SerializeObject(snapshot));
                }
                catch (Exception e)
                {
                    Debug.LogError($"[LocalizationMGR] 持久化訊息覆蓋失敗：{e.Message}");
                }
            }).Forget();
        }

        /// <summary>
        /// 是否正在從本地讀取覆蓋檔
        /// </summary>
        private bool _overrideLoading = false;

        /// <summary>
        /// 從本地把覆蓋讀進 <see cref="_overrideData"/>。
        /// 已有內容（已被 <see cref="SetStringOverrides"/> 灌入）就直接略過。
        /// </summary>
        private async UniTask LoadPersistedOverridesAsync()
        {
            // Data already supplied by SetStringOverrides is newer than the file, so the file is
            // not read.
            if (_overrideData != null)
            {
                return;
            }

            // 已被其他呼叫端啟動過就等它完成，
            // 避免 BuildOverrideMap 在 I/O 完成前 build 出 null map。
            if (_overrideLoading)
            {
                await UniTask.WaitUntil(() => !_overrideLoading);
                return;
            }

            _overrideLoading = true;
            try
            {
                var path = Path.Combine(Application.persistentDataPath, OverrideFileName);
                // File read and JSON parsing run on the thread pool; a missing file yields null,
                // which leaves the override map null.
                var loaded = await UniTask.RunOnThreadPool(() =>
                {
                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    var content = File.ReadAllText(path);
                    return JsonConvert.DeserializeObject<List<MessageClass>>(content);
                });

                // 讀檔期間可能已灌入網路資料，
                // 那份較新的資料優先，別讓磁碟資料蓋回去。
                if (_overrideData == null)
                {
                    _overrideData = loaded;
                }
            }
            catch (Exception e)
            {
                // Unreadable or malformed JSON is logged, and overrides stay null.
                Debug.LogError($"[LocalizationMGR] 讀取訊息覆蓋失敗：{e.Message}");
            }
            finally
            {
                // Cleared in finally so that waiting callers are released even when reading fails.
                _overrideLoading = false;
            }
        }

        private void ApplyOverridesToCurrent()
        {
        }

        /// <summary>
        /// 依語系取覆蓋的文字。
        /// </summary>
        private static string SelectByLocale(MessageClass msg, string localeCode)
        {
            // "zh-Hans" reads the CN field and "en" reads the EN field; every other code,
            // including zh-Hant, ja, ko and null, reads the TW field.
            return localeCode switch
            {
                "zh-Hans" => msg.LANGUAGE_TYPE_CN,
                "en" => msg.LANGUAGE_TYPE_EN,
                _ => msg.LANGUAGE_TYPE_TW,
            };
        }

        /// <summary>
        /// 換字串表
        /// </summary>
        /// <returns></returns>
        private async void ChangeStringTable()
        {
            // 增換計數器
            _changingCount++;
            // The counter rises before the request, so SetLanguage and the table setters refuse
            // while this load is pending.
            var handle = LocalizationSettings.StringDatabase.GetTableAsync(_currentStringTableName);
            // The Completed callback performs the assignment and its locale check; the await here
            // only bounds the counter.
            handle.Completed += OnLoadStringTableCompleted;
            try
            {
                await handle.ToUniTask();
            }
            catch (Exception e)
            {
                Debug.LogError($"[LocalizationMGR] StringTable({_currentStringTableName}) 載入失敗：{e}");
            }
            finally
            {
                // Decremented in finally so that a failed load cannot leave ChangeCompleted stuck
                // at false.
                _changingCount--;
            }
        }

        /// <summary>
        /// 換資產表
        /// </summary>
        /// <returns></returns>
        private async void ChangeAssetTable()
        {
            _changingCount++;
            // Mirrors ChangeStringTable, sharing the same counter, so a pending asset reload also
            // blocks string table and language changes.
            var handle = LocalizationSettings.AssetDatabase.GetTableAsync(_currentAssetTableName);
            handle.Completed += OnLoadAssetTableCompleted;
            try
            {
                await handle.ToUniTask();
            }
            catch (Exception e)
            {
                Debug.LogError($"[LocalizationMGR] AssetTable({_currentAssetTableName}) 載入失敗：{e}");
            }
            finally
            {
                _changingCount--;
            }
        }
    }
}
