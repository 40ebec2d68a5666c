/*
 * Runs once at startup to set up base services, passing state through the StaticData, CacheData
 * and LocalConfig singletons rather than return values. It loads the environment config and
 * installs an Addressables URL rewrite. It then picks a server domain, first the first non-empty
 * candidate and then the fastest probed one, and fetches the pipes document from that domain to
 * apply its version policy. After that it sets up local config, language, frame rate and helper
 * objects, registers game services and destroys its own GameObject. The order of steps matters:
 * the domain must be final before the pipes fetch, and SetDomainReady fires only after any
 * demo-domain switch.
 */
using System;
using UnityEngine;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Singleton;
using Public.Tools;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.AsyncOperations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BaseService
{
    public class BaseServiceInitializer : MonoBehaviour
    {
        // 系統語言 → 語系欄位 (LocalConfigInfo.Language) 對應值
        private const int LanguageUnset = -1;
        /// <summary>
        /// These values are stored in LocalConfigInfo.Language, and the system-language mapping
        /// below only ever writes 0 or 2.
        /// </summary>
        private const int LanguageTraditionalChinese = 0;
        private const int LanguageEnglish = 2;

        /// <summary>
        /// Unity does not await an async Awake, so everything after the first incomplete await runs
        /// in later frames; SetDomainReady near the end marks the point where domain, pipes and
        /// config work has finished.
        /// </summary>
        private async void Awake()
        {
            // 全程不允許系統休眠／鎖屏關螢幕（Android：FLAG_KEEP_SCREEN_ON；iOS：取消 idle timeout）
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            var _config = EnvironmentConfig.Load();

            // Location ids that start with "/" + BasePath + "/" get BaseURL put in front of them,
            // so "/<BasePath>/x" becomes BaseURL + "/<BasePath>/x". Other ids, and every id while
            // BaseURL is empty, pass through unchanged. The lambda reads BaseURL on each lookup,
            // not when it is installed.
            Addressables.ResourceManager.InternalIdTransformFunc = (location) =>
            {
                string internalId = location.InternalId;
                if (!string.IsNullOrEmpty(Addressable.AddressableConfig.BaseURL)
                    && internalId.StartsWith("/" + Addressable.AddressableConfig.BasePath + "/"))
                {
                    return Addressable.AddressableConfig.BaseURL + internalId;
                }
                return internalId;
            };

           
            var environment = _config.Environment;
            StaticData.Inst.Environment = environment;
           
            FirebaseBootstrap.Initialize();
            // Analytics is registered only when absent, so it is never registered twice.
            if (!GeneralServiceLocator.Inst.TryGetService<AnalyticsService>(out _))
                GeneralServiceLocator.Inst.Register<AnalyticsService>();

            var candidateDomains = _config.CandidateDomains;

            Debug.Log(
                       $"[ScreenInfo] {Screen.width}x{Screen.height} safe={Screen.safeArea} dpi={Screen.dpi}");

            MonoSingleton<Addressable.AddressableConfig>.Inst.SetEnvironment(environment);

            // 先以第一個非空的候選域名作為預設線路
            string defaultDomain = null;
            // Null or empty entries are skipped; a null array, or one with only empty entries,
            // leaves Domain and BaseURL as they were.
            if (candidateDomains != null)
            {
                foreach (var domain in candidateDomains)
                {
                    if (!string.IsNullOrEmpty(domain))
                    {
                        defaultDomain = domain;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(defaultDomain))
            {
                StaticData.Inst.Domain = defaultDomain;
                MonoSingleton<Addressable.AddressableConfig>.Inst.SetBaseURL($"https://{defaultDomain}");
            }

           

            // 🌐 測速挑最快線路
            if (candidateDomains != null && candidateDomains.Length > 0)
            {
                // All candidates go to the probe with the configured path and timeout, and the
                // token cancels the probe if this object is destroyed. An empty result means no
                // candidate was chosen, and the branch below keeps or backfills Domain.
                var fastest = await DomainSelector.PickFastestAsync(
                    candidateDomains,
                    StaticData.Inst.HttpsProtocol,
                    _config.ProbePath,
                    _config.ProbeTimeoutMs,
                    this.GetCancellationTokenOnDestroy());

                if (!string.IsNullOrEmpty(fastest))
                {
                    StaticData.Inst.Domain = fastest;
                }
                else
                {
                    // 測速全逾時/失敗：保留既有 Domain（已由上方預設線路設定）；
                    // 若 Domain 仍為空，改用第一個非空候選做最後兜底，
                    // 確保 LocalConfig / Pipes fetch 不會吃到空字串
                    if (string.IsNullOrEmpty(StaticData.Inst.Domain))
                    {
                        string fallback = null;
                        foreach (var domain in candidateDomains)
                        {
                            if (!string.IsNullOrEmpty(domain))
                            {
                                fallback = domain;
                                break;
                            }
                        }
                        StaticData.Inst.Domain = fallback;
                        Debug.LogWarning($"[BaseServiceInitializer] 測速全逾時/失敗，fallback 候選線路：{StaticData.Inst.Domain}");
                    }
                    else
                    {
                        Debug.LogWarning($"[BaseServiceInitializer] 測速全逾時/失敗，沿用預設線路：{StaticData.Inst.Domain}");
                    }
                }
            }

            // 線路定版後更新 URL（選到新線路、或 fallback 兜底時都執行，確保 Domain / BaseURL 一致）
            MonoSingleton<Addressable.AddressableConfig>.Inst.SetEnvironment(StaticData.Inst.Environment);
            MonoSingleton<Addressable.AddressableConfig>.Inst.SetBaseURL($"https://{StaticData.Inst.Domain}");

           


            if (!string.IsNullOrEmpty(StaticData.Inst.Domain))
            {
                // This is ceiling division from milliseconds to whole seconds with a floor of 1:
                // 2500 ms gives (2500+999)/1000 = 3, 1000 ms gives 1, and 0 ms gives max(1, 0) =
                // 1.
                var pipesTimeoutSec = Math.Max(1, (_config.ProbeTimeoutMs + 999) / 1000);
                StaticData.Inst.PipesInfo = await PipesApi.FetchAsync(
                    StaticData.Inst.HttpsProtocol,
                    StaticData.Inst.Domain,
                    pipesTimeoutSec,
                    this.GetCancellationTokenOnDestroy());

                // When the fetch yields null, the version policy is skipped and IsDemoBuild and
                // NeedForceUpdate keep whatever values they already had.
                if (StaticData.Inst.PipesInfo != null)
                {
                    JsonConvert.SerializeObject(StaticData.Inst.PipesInfo);
                    ApplyPipesVersionPolicy(StaticData.Inst.PipesInfo);
                }
            }

           

            // The awaits above may resume off the main thread, and the analytics, LocalConfig,
            // Application settings and spawned objects below need Unity's main thread.
            await UniTask.SwitchToMainThread();

            // This runs after the pipes policy, so analytics receives the final IsDemoBuild value.
            if (GeneralServiceLocator.Inst.TryGetService<AnalyticsService>(out var analytics))
                analytics.ApplyServerEnv(StaticData.Inst.Environment, StaticData.Inst.IsDemoBuild);



            // This must precede ApplySystemLanguageIfUnset and ApplySavedLocaleEarly, which both
            // read LocalConfig data.
            LocalConfig.Inst.InitializeSync(environment);

            ApplySystemLanguageIfUnset();

            MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.ApplySavedLocaleEarly(LocalConfig.Inst.GetData().Language);

            ApplyPowerAndGraphicsSettings();
            FpsDisplay.Spawn();
            ClickRippleEffect.Spawn();
            LobbyMemoryManager.Initialize();
            GarbageCollectionRunner.Initialize();

            // ── 域名解析完成 ──
            StaticData.Inst.SetDomainReady();

            // Services are registered only after the domain is marked ready, and the initializer's
            // GameObject is destroyed last, so this setup happens once per instance.
            RegisterService();
            Destroy(this.gameObject);
        }

        /// <summary>
        /// 套用 pipes.json 的版本策略：
        ///   1. 套用 SkillTest 旗標、條款/隱私網址（非空才覆寫）與商店網址
        ///   2. 比對 demo 版本
        ///      - 相符 → IsDemoBuild = true，並把 Domain 換成 demoPipe（若 demoPipe 不為空）
        ///      - 不符 → IsDemoBuild = false；若 master 版本存在且本機版本比較舊 → force update
        /// </summary>
        private void ApplyPipesVersionPolicy(PipesInfo info)
        {
            // A null Version stays null through the ?. chain. It then never equals a demo version,
            // and IsVersionOlder treats it as older than any non-empty master.
            var localVersion = StaticData.Inst.Version?.Trim();

            // 共通設定
            CacheData.Inst.SkillTest = info.IsSkillTest;

            if (info.legalUrl != "")
                CacheData.Inst.URL_TERMS_PRIVACY = info.legalUrl;

            if (info.privacyUrl != "")
                CacheData.Inst.URL_PRIVACY_POLICY = info.privacyUrl;

            if (info.termsUrl != "")
                CacheData.Inst.URL_TERMS_OF_SERVICE = info.termsUrl;

            // The store URLs are always overwritten, with an empty string when version or Master
            // is missing.
            StaticData.Inst.GooglePlayerURL = info.version?.Master?.GoogleStore ?? string.Empty;
            StaticData.Inst.AppleStoreURL   = info.version?.Master?.AppleStore  ?? string.Empty;

            // demo 版本比較
            var demoVersion = info.GetDemoVersion();
            // A demo match needs an exact ordinal match after both sides are trimmed: "1.0.0"
            // against " 1.0.0 " matches, but "1.0" against "1.0.0" does not.
            bool isDemoBuild = !string.IsNullOrEmpty(demoVersion)
                && string.Equals(localVersion, demoVersion.Trim(), StringComparison.Ordinal);
            StaticData.Inst.IsDemoBuild = isDemoBuild;

            if (isDemoBuild)
            {
                // 僅換線路
                if (!string.IsNullOrEmpty(info.demoPipe))
                {
                    StaticData.Inst.Domain = info.demoPipe;
                    // BaseURL follows the new Domain so the two stay consistent. Because this runs
                    // before SetDomainReady in Awake, nothing sees the demo switch as a late
                    // change.
                    MonoSingleton<Addressable.AddressableConfig>.Inst.SetBaseURL($"https://{StaticData.Inst.Domain}");
                }
                else
                {
                    Debug.LogWarning($"[BaseServiceInitializer] 版本符合 demo（{demoVersion}）但 demoPipe 為空，沿用原線路：{StaticData.Inst.Domain}");
                }
                // A demo build returns here, so it is never flagged for force update even when
                // master is newer.
                return;
            }

            // 正式版（非 demo）：比對 master 版本
            var masterVersion = info.GetMasterVersion();
            if (!string.IsNullOrEmpty(masterVersion) &&
                IsVersionOlder(localVersion, masterVersion.Trim()))
            {
                // This method only sets the flag to true and never clears it.
                StaticData.Inst.NeedForceUpdate = true;
                Debug.LogWarning($"[BaseServiceInitializer] 版本低於 master（app={localVersion} master={masterVersion}）→ 需要強制更新");
            }
        }

        /// <summary>
        /// Version 比較：
        /// 由左到右逐段數值比較（缺少的段視為 0），較小則判定較舊；
        /// 全部相等回傳 false（非較舊）。local 為空視為較舊。
        /// </summary>
        private static bool IsVersionOlder(string local, string master)
        {
            if (string.IsNullOrEmpty(local)) return true;
            var l = local.Split('.');
            var m = master.Split('.');
            // Parts are compared up to the longer length. Missing parts read as 0 because lv and
            // mv start at 0 and are parsed only while i is in range. For example, "1.2" against
            // "1.10" gives 2 < 10, so older; "1.2" against "1.2.0" is equal, so false; "2.0"
            // against "1.9" decides at the first part, so false.
            var max = Mathf.Max(l.Length, m.Length);
            for (int i = 0; i < max; i++)
            {
                int lv = 0, mv = 0;
                bool badL = i < l.Length && !int.TryParse(l[i].Trim(), out lv);
                bool badM = i < m.Length && !int.TryParse(m[i].Trim(), out mv);
                // Any non-numeric part ends the numeric comparison, and the result depends only on
                // whether the whole strings differ: "1.0b" against "1.0" returns true, and "1.0b"
                // against "1.0b" returns false.
                if (badL || badM)
                {
                    // 任一非數字段：字串不相同即視為較舊
                    return !string.Equals(local, master, StringComparison.Ordinal);
                }
                if (lv != mv) return lv < mv;
            }
            return false;
        }

        private void ApplyPowerAndGraphicsSettings()
        {
            // 不在背景執行；前景限幀
            Application.runInBackground = false;
            // With runInBackground false the player loop pauses while the app is unfocused, so
            // this frame cap only matters in the foreground.
            Application.targetFrameRate = 60;

            // 關垂直同步，顯式 targetFrameRate 控幀
            QualitySettings.vSyncCount = 0;
        }

        private static void ApplySystemLanguageIfUnset()
        {
            // 只有使用者從未手動挑過語系時（LocalConfig.Language == Unset）才套用
            // 系統語言偵測，讓首啟的玩家看到自己的系統語言。
            if (LocalConfig.Inst.GetData().Language != LanguageUnset)
                return;

            const SystemLanguage simplifiedChinese = SystemLanguage.ChineseSimplified; // 简体字
            const SystemLanguage traditionalChinese = SystemLanguage.ChineseTraditional; // 正体字

            // Generic, traditional and simplified Chinese all map to 0, and every other system
            // language, including Unknown, maps to 2.
            var mapped = Application.systemLanguage switch
            {
                SystemLanguage.Chinese => LanguageTraditionalChinese,
                traditionalChinese or simplifiedChinese => LanguageTraditionalChinese,
                _ => LanguageEnglish,
            };

            LocalConfig.Inst.UpdateConfig((LocalConfigInfo config) => {
                config.Language = mapped;
            });
            // 注意：這裡只寫入 config，locale 由呼叫端接著以 ApplySavedLocaleEarly 套用。
        }

        private void RegisterService()
        {
            // The two time services go to the general locator, and everything after them goes to
            // the base locator.
            GeneralServiceLocator.Inst.Register<ServerTimeStamp>();
            GeneralServiceLocator.Inst.Register<SystemTimeManager>();
            BaseServiceLocator.Inst.Register<LogAPI>();
            BaseServiceLocator.Inst.RegisterMono<BaseMGR>();
            BaseServiceLocator.Inst.RegisterMono<LoginMGR>();
            BaseServiceLocator.Inst.RegisterMono<LobbyMGR>();
            BaseServiceLocator.Inst.RegisterMono<GameNormalMGR>();
            BaseServiceLocator.Inst.Register<BaseServicePacketHandler>();
            BaseServiceLocator.Inst.RegisterMono<BaseServiceSystem>();
            BaseServiceLocator.Inst.RegisterMono<LoadingService>();
            BaseServiceLocator.Inst.RegisterMono<CanvasTip>();
            BaseServiceLocator.Inst.RegisterMono<CanvasMessageBox>();
            BaseServiceLocator.Inst.RegisterMono<CanvasSound>();
            BaseServiceLocator.Inst.RegisterMono<CanvasLoading>();
            BaseServiceLocator.Inst.RegisterMono<CanvasLaunchLoading>();
            BaseServiceLocator.Inst.RegisterMono<CanvasAuthLoading>();
            BaseServiceLocator.Inst.RegisterMono<CanvasNetworkReachabilityMGR>();

            BaseServiceLocator.Inst.RegisterMono<CanvasWatting>();
            BaseServiceLocator.Inst.RegisterMono<CanvasBlock>();
            BaseServiceLocator.Inst.RegisterMono<RecordParse>();

            // This flag is cleared between the two groups of registrations, so the last four
            // services are registered only after it is already false.
            CacheData.Inst.IsFirstOpenLobby = false;

            BaseServiceLocator.Inst.RegisterMono<CanvasTutorialSimulation>();
            BaseServiceLocator.Inst.RegisterMono<UserSkillMethod>();
            BaseServiceLocator.Inst.RegisterMono<EnemySkillMethod>();
            BaseServiceLocator.Inst.RegisterMono<CanvasLoopLoading>();
        }
    }
}
