/*
 * Keeps device-wide settings in JSON in LocalConfig.txt under the persistent data path, and
 * per-account settings in separate localconfig_{id}.txt files. Either InitializeSync or
 * InitializeAsync must run before GetData or any setter, because until then the in-memory config
 * is null and updates are refused. Every setter edits the in-memory object through UpdateConfig or
 * UpdateAccountConfig and then asks for a throttled save. That save keeps a dirty flag, allows one
 * write in flight, and defers writes requested within 0.5 s of the last one. Token, ModeToken and
 * EmailPassword pass through EncryptedStringConverter, so they are AES-encrypted on disk and
 * decrypted on load. LoadAccount moves legacy per-account fields out of the global file the first
 * time an account is seen.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// The global file and the account file each have their own save pipeline: dirty flag, saving
    /// flag and last-save time. Changing one must not touch the other's fields.
    /// </summary>
    public class LocalConfig : Singleton<LocalConfig>
    {
        #region 私有成員

        /// <summary>
        /// The constructor resolves this name under persistentDataPath. It is re-resolved under
        /// temporaryCachePath only if InitializeSync fails.
        /// </summary>
        private const string FILE_NAME = "LocalConfig.txt";
        /// <summary>
        /// The account id fills the placeholder, e.g. account 42 is stored in localconfig_42.txt.
        /// </summary>
        private const string ACCOUNT_FILE_FORMAT = "localconfig_{0}.txt";
        /// <summary>
        /// This window is measured in unscaled seconds from the last successful write.
        /// </summary>
        private const float SAVE_THROTTLE_SECONDS = 0.5f;
        /// <summary>
        /// Only CreateFirstInstallConfig writes this value. FallbackText's language switch has no
        /// case for -1, so it returns the TW string, as it does for 0.
        /// </summary>
        private const int LANGUAGE_UNSET = -1;
        /// <summary>
        /// Mode 5 is reported as this mode by GetQuicklyLoginMode.
        /// </summary>
        private const int LoginModeDevice = 0;

        /// <summary>
        /// Not readonly because TryFallbackPath redirects all later reads and writes to the
        /// temporary cache path.
        /// </summary>
        private string filePath;
        private LocalConfigInfo localData;
        /// <summary>
        /// Set by every save request and cleared when a write starts. A write that fails sets it
        /// again.
        /// </summary>
        private bool isDirty = false;
        /// <summary>
        /// Ensures only one asynchronous write to filePath is in flight at a time.
        /// </summary>
        private bool isSaving = false;
        /// <summary>
        /// Starts at 0, so a save requested in the first 0.5 s of unscaled time is deferred. For
        /// example, a request at 0.2 s gives 0.2 &lt; 0.5, which takes the delayed path.
        /// </summary>
        private float lastSaveTime = 0f;

        // Account-level fields (persisted in localconfig_{accountId}.txt)
        private int _accountId = 0;
        /// <summary>
        /// Null when no valid account is loaded. The account save methods then do nothing.
        /// </summary>
        private string _accountFilePath;
        private LocalAccountInfo _accountData;
        private bool _isAccountDirty = false;
        private bool _isAccountSaving = false;
        private float _lastAccountSaveTime = 0f;

        #endregion

        /// <summary>
        /// Only computes the path. No file is touched until initialization.
        /// </summary>
        public LocalConfig()
        {
            filePath = Path.Combine(Application.persistentDataPath, FILE_NAME);
        }

        #region 公開方法

        public LocalConfigInfo GetData()
        {
            // Returns the live instance, or null before initialization. Edits made directly to it
            // are not written until SaveConfig or another save request runs.
            return localData;
        }

        public void LogOut()
        {
            // Only Token is cleared. LoginMode and ModeToken stay on disk.
            if(localData!=null)
            {
                localData.Token = string.Empty;
                SaveConfigThrottled();
            }
        }

        public void UpdateConfig(Action<LocalConfigInfo> updateAction)
        {
            // Refusing here also means no save is scheduled, so the change is lost rather than
            // queued.
            if (localData == null)
            {
                Debug.LogError("[LocalConfig] LocalData is null, call GetLocalConfig first");
                return;
            }

            // A null action still marks the config dirty and requests a save.
            updateAction?.Invoke(localData);
            SaveConfigThrottled();
        }

        public void SaveConfig()
        {
            // Goes through the throttle, unlike SaveConfigImmediate and ForceSaveNow.
            SaveConfigThrottled();
        }

        public void SetToken(string token)
        {
            UpdateConfig(config => config.Token = token);
        }

        public void SetLanguage(int language)
        {
            UpdateConfig(config => config.Language = language);
        }

        public void SetLoginMode(int loginMode, string modeToken = null)
        {
            UpdateConfig(config =>
            {
                config.LoginMode = loginMode;
                // Null keeps the stored ModeToken, while an empty string overwrites it.
                if (modeToken != null)
                    config.ModeToken = modeToken;
            });
        }

        /// <summary>
        /// 登入 / 註冊成功時寫本地快登資料。
        /// 寫入優先序：CacheData.PendingModeToken（proto 帶回的 ModeToken）→ 沿用既有 ModeToken。
        /// </summary>
        public void SetLoginSuccess(string quicklyToken, int loginMode)
        {
            // 先取出 pending 值、立刻清掉，避免跨次登入黏住
            string pending = CacheData.Inst.PendingModeToken;
            // The pending value is consumed before the update, so a token returned by one login
            // cannot be applied again on a later login.
            CacheData.Inst.PendingModeToken = null;

            UpdateConfig(config =>
            {
                config.Token = quicklyToken;
                config.LoginMode = loginMode;
                // A null or empty pending value leaves the previously stored ModeToken in place.
                if (!string.IsNullOrEmpty(pending))
                    config.ModeToken = pending;
            });
        }

        /// <summary>
        /// 取得當前登入模式對應的 token（給 Gateway.QuicklyLogin 用）
        /// - ModeToken 未存在時走 DeviceUniqueIdentifier + DeviceModel 組合
        /// - 已存 ModeToken 則沿用；驗證序號登入（5）時去除空白並轉大寫
        /// </summary>
        public string GetQuicklyLoginModeToken()
        {
            // Requires initialization, since GetData is dereferenced without a null check.
            string storedToken = GetData().ModeToken;
            if (string.IsNullOrEmpty(storedToken))
            {
                // With no stored token, the device identifier and model are concatenated into one
                // string.
                return SystemInfo.deviceUniqueIdentifier + SystemInfo.deviceModel;
            }

            // Only mode 5 is normalized. For example, a stored " ab12 " becomes "AB12".
            if (GetData().LoginMode != 5)
                return storedToken;

            return storedToken.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// 取本次登入模式。驗證序號登入（5）沿用裝置登入流程，由 QuicklyLoginApply 帶序號欄位。
        /// </summary>
        public int GetQuicklyLoginMode()
        {
            int loginMode = GetData().LoginMode;
            // Mode 5 is reported as device mode 0, and every other mode passes through unchanged.
            return loginMode == 5 ? LoginModeDevice : loginMode;
        }

        public void SetAudioSettings(
            bool? lobbyEffect = null,
            bool? lobbyMusic = null,
            bool? gameEffect = null,
            bool? gameMusic = null,
            float? lobbyEffectVolume = null,
            float? lobbyMusicVolume = null,
            float? gameEffectVolume = null,
            float? gameMusicVolume = null)
        {
            // Each null argument leaves its field untouched, and all the given fields go out in
            // one save request.
            UpdateConfig(config =>
            {
                if (lobbyEffect.HasValue)
                    config.LobbyEffect = lobbyEffect.Value;
                if (lobbyMusic.HasValue)
                    config.LobbyMusic = lobbyMusic.Value;
                if (gameEffect.HasValue)
                    config.GameEffect = gameEffect.Value;
                if (gameMusic.HasValue)
                    config.GameMusic = gameMusic.Value;
                if (lobbyEffectVolume.HasValue)
                    config.LobbyEffectVolume = lobbyEffectVolume.Value;
                if (lobbyMusicVolume.HasValue)
                    config.LobbyMusicVolume = lobbyMusicVolume.Value;
                if (gameEffectVolume.HasValue)
                    config.GameEffectVolume = gameEffectVolume.Value;
                if (gameMusicVolume.HasValue)
                    config.GameMusicVolume = gameMusicVolume.Value;
            });
        }

        public void SetGameplaySettings(
            bool? battleTip = null,
            bool? notification = null,
            bool? vibration = null,
            int? characterOrder = null,
            bool? isAscendOrder = null)
        {
            // Battle tip, notification and vibration live in the global file.
            UpdateConfig(config =>
            {
                if (battleTip.HasValue)
                    config.BattleTip = battleTip.Value;
                if (notification.HasValue)
                    config.Notification = notification.Value;
                if (vibration.HasValue)
                    config.Vibration = vibration.Value;
            });

            // Sort order belongs to the account file, and it is only written when one of the two
            // values is given. If no valid account is loaded, the change stays in memory and is
            // not saved.
            if (characterOrder.HasValue || isAscendOrder.HasValue)
            {
                UpdateAccountConfig(account =>
                {
                    if (characterOrder.HasValue)
                        account.CharacterCurrentOrder = characterOrder.Value;
                    if (isAscendOrder.HasValue)
                        account.isAscendOrder = isAscendOrder.Value;
                });
            }
        }

        #endregion

        #region 初始化

        /// <summary>
        /// 同步初始化：磁碟 IO 失敗時 fallback 到 temporaryCachePath，確保 localData 不為 null
        /// </summary>
        public void InitializeSync(Environment environment)
        {
            try
            {
                EnsureDirectory(filePath);

                // A first install writes a config whose Language is -1, so an unchosen language
                // can be told apart from an explicit TW choice of 0.
                if (!File.Exists(filePath))
                {
                    localData = CreateFirstInstallConfig(environment);
                    // The synchronous write guarantees the file exists before initialization
                    // returns.
                    SaveConfigSyncInternal();
                    Debug.Log($"[LocalConfig] First install: created default at {filePath}");
                }
                else
                {
                    // Empty or missing-Config files are rebuilt inside the loader. Malformed JSON
                    // throws from the deserializer and lands in the catch below.
                    LoadConfigSyncInternal(environment);
                }
            }
            catch (Exception ex)
            {
                // Any IO or parse failure on the persistent path ends up here.
                Debug.LogError($"[LocalConfig] InitializeSync failed: {ex}. Falling back to temporaryCachePath.");

                // 第一次的 filePath 已無效，退到 temporaryCachePath 重試
                TryFallbackPath();

                // Retries the same create-or-load logic. filePath now points at the temporary
                // cache, so every later save also goes there.
                try
                {
                    EnsureDirectory(filePath);

                    if (!File.Exists(filePath))
                    {
                        localData = CreateFirstInstallConfig(environment);
                        SaveConfigSyncInternal();
                    }
                    else
                    {
                        LoadConfigSyncInternal(environment);
                    }
                }
                catch (Exception ex2)
                {
                    // 兜底：保證 localData 非 null，避免後續阻塞
                    Debug.LogError($"[LocalConfig] Fallback also failed: {ex2}. Using in-memory default only.");
                    // The default exists only in memory, but later throttled saves still try the
                    // temporary path.
                    localData = CreateFirstInstallConfig(environment);
                }
            }
        }

        /// <summary>
        /// 非同步初始化
        /// </summary>
        public async UniTask InitializeAsync(Environment environment)
        {
            // Unlike InitializeSync, a missing file gets Language 0 rather than -1, and there is
            // no fallback path. Load and save errors are caught inside LoadConfigAsync and
            // SaveConfigImmediateAsync.
            if (!File.Exists(filePath))
            {
                localData = CreateDefaultConfig(environment);
                await SaveConfigImmediateAsync();
            }
            else
            {
                await LoadConfigAsync();
            }
        }

        #endregion

        #region Account 級設定

        /// <summary>
        /// Switch active account, file: localconfig_{accountId}.txt.
        /// First call for a new account creates the file and migrates values from global LocalConfig.txt.
        /// </summary>
        public void LoadAccount(int accountId)
        {
            // A non-positive id leaves a blank in-memory account and a null path, so account saves
            // become no-ops.
            if (accountId <= 0)
            {
                Debug.LogWarning($"[LocalConfig] LoadAccount skipped, invalid accountId={accountId}");
                _accountId = 0;
                _accountData = new LocalAccountInfo();
                _accountFilePath = null;
                return;
            }

            _accountId = accountId;
            // The account file always lives under persistentDataPath, even after the global config
            // has fallen back to the temporary cache.
            _accountFilePath = Path.Combine(
                Application.persistentDataPath,
                string.Format(ACCOUNT_FILE_FORMAT, accountId));

            try
            {
                if (File.Exists(_accountFilePath))
                {
                    string data = File.ReadAllText(_accountFilePath);
                    var wrapper = JsonConvert.DeserializeObject<GetLocalAccountInfo>(data);
                    // A JSON null or a missing Account property gives a fresh default account,
                    // which is not written back.
                    _accountData = wrapper?.Account ?? new LocalAccountInfo();
                }
                else
                {
                    // Order of migration: copy the legacy fields out of localData, start writing
                    // the account file, then zero those fields in the global file. localData must
                    // already be loaded, otherwise the migrated values are defaults. The account
                    // write is fire-and-forget, so the global clear does not wait for it to
                    // finish.
                    _accountData = MigrateFromLegacyConfig();
                    SaveAccountImmediate();
                    ClearLegacyAccountFieldsInGlobalConfig();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LocalConfig] Failed to load account config (id={accountId}): {ex.Message}");
                // On a read or parse failure the existing account file is left as it is until a
                // later update saves over it.
                _accountData = new LocalAccountInfo();
            }
        }

        public LocalAccountInfo GetAccountData()
        {
            // Lazily creates a blank account, so callers never get null. Nothing is saved until an
            // update happens.
            if (_accountData == null)
                _accountData = new LocalAccountInfo();
            return _accountData;
        }

        public void UpdateAccountConfig(Action<LocalAccountInfo> updateAction)
        {
            if (_accountData == null)
                _accountData = new LocalAccountInfo();

            updateAction?.Invoke(_accountData);
            // Throttled the same way as the global file, and skipped entirely without a valid
            // account.
            SaveAccountThrottled();
        }

        public void SaveAccountImmediate()
        {
            // Bypasses the throttle but does not mark the account dirty. If a write is already
            // running, this call returns without queuing anything.
            SaveAccountImmediateAsync().Forget();
        }

        public void ForceSaveAccountNow()
        {
            // Marking dirty first means that if a write is already in flight, its completion sees
            // the flag and schedules a follow-up write.
            _isAccountDirty = true;
            SaveAccountImmediateAsync().Forget();
        }

        #endregion

        #region 載入/保存

        public async UniTask LoadConfigAsync()
        {
            try
            {
                // This path and the fallbacks below always use the Debug environment's default
                // pipes, whatever environment is running.
                if (!File.Exists(filePath))
                {
                    Debug.LogWarning("[LocalConfig] Config file not found, creating default");
                    localData = CreateDefaultConfig(Environment.Debug);
                    await SaveConfigImmediateAsync();
                    return;
                }

                string data = await File.ReadAllTextAsync(filePath);
                var wrapper = JsonConvert.DeserializeObject<GetLocalConfigInfo>(data);
                // A JSON null or a missing Config property gives a default that stays in memory
                // until the next save.
                localData = wrapper?.Config ?? CreateDefaultConfig(Environment.Debug);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LocalConfig] Failed to load config: {ex.Message}");
                // Read or parse failures leave only an in-memory default.
                localData = CreateDefaultConfig(Environment.Debug);
            }
        }

        /// <summary>
        /// Immediate save (fire-and-forget). Throttle is bypassed.
        /// </summary>
        public void SaveConfigImmediate()
        {
            // Returns without writing if a save is already in progress, and no retry is queued.
            SaveConfigImmediateAsync().Forget();
        }

        /// <summary>
        /// Mark dirty and persist now. For user-driven scenarios like "click save / exit game".
        /// </summary>
        public void ForceSaveNow()
        {
            // Setting the flag before the write lets an in-flight save pick this request up in its
            // trailing check.
            isDirty = true;
            SaveConfigImmediateAsync().Forget();
        }

        #endregion

        #region 內部方法

        private void SaveConfigThrottled()
        {
            // The flag is set even when a write is running, so that write's tail check schedules a
            // follow-up.
            isDirty = true;

            if (isSaving)
                return;

            // For example, with the last save at 10.0 s and a request at 10.3 s, 0.3 < 0.5, so a
            // save is queued for about 10.8 s. Several requests inside the window each start a
            // delay, but only the first to fire finds the config dirty and writes.
            float timeSinceLastSave = Time.unscaledTime - lastSaveTime;
            if (timeSinceLastSave < SAVE_THROTTLE_SECONDS)
            {
                DelayedSaveAsync().Forget();
                return;
            }

            SaveConfigImmediateAsync().Forget();
        }

        private async UniTaskVoid DelayedSaveAsync()
        {
            // ignoreTimeScale keeps pause or slow motion from stalling saves.
            await UniTask.Delay(TimeSpan.FromSeconds(SAVE_THROTTLE_SECONDS), ignoreTimeScale: true);

            // Checked again after the delay because another path may already have written or be
            // writing.
            if (isDirty && !isSaving)
                await SaveConfigImmediateAsync();
        }

        private async UniTask SaveConfigImmediateAsync()
        {
            // A concurrent caller returns here and relies on isDirty plus the trailing check at
            // the end of the running write.
            if (isSaving)
                return;

            if (localData == null)
            {
                Debug.LogError("[LocalConfig] Cannot save null config data");
                return;
            }

            isSaving = true;
            // Cleared before the await, so any change made during the write sets it again.
            isDirty = false;
            bool saved = false;

            try
            {
                var wrapper = new GetLocalConfigInfo { Config = localData };
                string json = JsonConvert.SerializeObject(wrapper, Formatting.Indented);
                await File.WriteAllTextAsync(filePath, json);

                // Only a successful write moves the throttle clock, so after a failure the next
                // request can write immediately.
                lastSaveTime = Time.unscaledTime;
                saved = true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LocalConfig] Failed to save config: {ex.Message}");
                // Restores the dirty flag but schedules no retry. The next change or forced save
                // writes the data.
                isDirty = true;
            }
            finally
            {
                isSaving = false;
            }

            // Changes that arrived while the file was being written are saved one throttle window
            // later.
            if (saved && isDirty)
                DelayedSaveAsync().Forget();
        }

        private void SaveAccountThrottled()
        {
            // Without a valid account the request is dropped before the dirty flag is set.
            if (_accountId <= 0 || string.IsNullOrEmpty(_accountFilePath))
                return;

            _isAccountDirty = true;

            if (_isAccountSaving)
                return;

            float timeSinceLastSave = Time.unscaledTime - _lastAccountSaveTime;
            if (timeSinceLastSave < SAVE_THROTTLE_SECONDS)
            {
                DelayedSaveAccountAsync().Forget();
                return;
            }

            SaveAccountImmediateAsync().Forget();
        }

        private async UniTaskVoid DelayedSaveAccountAsync()
        {
            await UniTask.Delay(TimeSpan.FromSeconds(SAVE_THROTTLE_SECONDS), ignoreTimeScale: true);

            if (_isAccountDirty && !_isAccountSaving)
                await SaveAccountImmediateAsync();
        }

        private async UniTask SaveAccountImmediateAsync()
        {
            if (_isAccountSaving)
                return;

            // A null path means no account is loaded, so there is nowhere to write.
            if (_accountData == null || string.IsNullOrEmpty(_accountFilePath))
                return;

            _isAccountSaving = true;
            // Cleared before the write, mirroring the global pipeline, so edits made during the
            // await trigger the trailing save.
            _isAccountDirty = false;
            bool saved = false;

            try
            {
                var wrapper = new GetLocalAccountInfo { Account = _accountData };
                string json = JsonConvert.SerializeObject(wrapper, Formatting.Indented);
                await File.WriteAllTextAsync(_accountFilePath, json);

                _lastAccountSaveTime = Time.unscaledTime;
                saved = true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LocalConfig] Failed to save account config: {ex.Message}");
                _isAccountDirty = true;
            }
            finally
            {
                _isAccountSaving = false;
            }

            // Schedules the follow-up for edits that arrived mid-write.
            if (saved && _isAccountDirty)
                DelayedSaveAccountAsync().Forget();
        }

        #endregion

        #region 輔助方法

        /// <summary>
        /// 確保 fullFilePath 所在目錄存在；fullFilePath 為檔案路徑（非目錄）
        /// </summary>
        private static void EnsureDirectory(string fullFilePath)
        {
            // A bare file name gives an empty directory, and the creation step is skipped.
            string dir = Path.GetDirectoryName(fullFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        private void LoadConfigSyncInternal(Environment environment)
        {
            string data = File.ReadAllText(filePath);

            // A zero-length or whitespace-only file is treated like a missing one and replaced
            // with defaults.
            if (string.IsNullOrWhiteSpace(data))
            {
                Debug.LogWarning($"[LocalConfig] Config file empty, recreating default ({filePath})");
                localData = CreateDefaultConfig(environment);
                SaveConfigSyncInternal();
                return;
            }

            // Malformed JSON throws here and propagates to InitializeSync's fallback handling.
            var wrapper = JsonConvert.DeserializeObject<GetLocalConfigInfo>(data);
            // JSON 無效或缺 Config 欄位 → 重建預設檔
            if (wrapper?.Config == null)
            {
                Debug.LogWarning($"[LocalConfig] Config file invalid (wrapper null), recreating default");
                localData = CreateDefaultConfig(environment);
                SaveConfigSyncInternal();
                return;
            }

            localData = wrapper.Config;
        }

        private void SaveConfigSyncInternal()
        {
            // Nothing is written while localData is null.
            if (localData == null)
                return;

            var wrapper = new GetLocalConfigInfo { Config = localData };
            string json = JsonConvert.SerializeObject(wrapper, Formatting.Indented);
            File.WriteAllText(filePath, json);
            // Updating the throttle clock means a save requested right after initialization is
            // deferred rather than written immediately.
            lastSaveTime = Time.unscaledTime;
        }

        private void TryFallbackPath()
        {
            // The file keeps the same name but moves into the temporary cache directory.
            string fallback = Path.Combine(Application.temporaryCachePath, FILE_NAME);
            Debug.LogWarning($"[LocalConfig] Switching path: {filePath} → {fallback}");
            filePath = fallback;
        }

        private LocalConfigInfo CreateDefaultConfig(Environment environment)
        {
            return new LocalConfigInfo
            {
                Token = string.Empty,
                Language = 0,
                ModeToken = string.Empty,
                LoginMode = LoginModeDevice,
                Account = "-",

                LobbyEffect = true,
                LobbyMusic = true,
                GameEffect = true,
                GameMusic = true,
                LobbyEffectVolume = 1f,
                LobbyMusicVolume = 1f,
                GameEffectVolume = 1f,
                GameMusicVolume = 1f,
                Vibration = true,
                BattleTip = true,
                Notification = true,
                PrivacyPolicy = false,
                Email = string.Empty,
                EmailPassword = string.Empty,

                Version = string.Empty,
                VersionCheck = false,
                Pipes = GetDefaultPipes(environment)
            };
        }

        private LocalConfigInfo CreateFirstInstallConfig(Environment environment)
        {
            var config = CreateDefaultConfig(environment);
            config.Language = LANGUAGE_UNSET;
            return config;
        }

        private List<string> GetDefaultPipes(Environment environment)
        {
            // Debug and any unlisted environment value get the development pipe list.
            return environment switch
            {
                Environment.Quality => new() { "qa.gameservice.example" },
                Environment.External => new() { "demo-app.gameservice.example" },
                Environment.Debug or _ => new() { "dev.gameservice.example" }
            };
        }

        private LocalAccountInfo MigrateFromLegacyConfig()
        {
            var account = new LocalAccountInfo();
            // Without a loaded global config the account starts from defaults.
            if (localData == null)
                return account;

            localData.CopyLegacyAccountFieldsTo(account);
            return account;
        }

        /// <summary>
        /// 寫入 localconfig_{id}.txt 後清空 LocalConfig.txt 的帳號級欄位
        /// （Pipes / Version / VersionCheck 保留）。
        /// </summary>
        private void ClearLegacyAccountFieldsInGlobalConfig()
        {
            if (localData == null)
                return;

            localData.ClearLegacyAccountFields();
            // The global file is rewritten through the throttle with the legacy fields zeroed.
            SaveConfigThrottled();
        }

        #endregion
    }

    /// <summary>
    /// Serialized under the "Config" property of GetLocalConfigInfo.
    /// </summary>
    [Serializable]
    public class LocalConfigInfo
    {
        public string Account;
        /// <summary>
        /// Encrypted on write and decrypted on read. Plain values without the "enc:" prefix load
        /// unchanged.
        /// </summary>
        [JsonConverter(typeof(EncryptedStringConverter))]
        public string Token;
        public int LoginMode;
        [JsonConverter(typeof(EncryptedStringConverter))]
        public string ModeToken;
        /// <summary>
        /// Read by FallbackText as 0 TW, 1 CN and 2 EN, with -1 meaning no language chosen yet.
        /// </summary>
        public int Language;
        public List<string> Pipes;

        public bool Vibration;
        public bool BattleTip;
        public bool Notification;
        public bool LobbyEffect;
        public bool LobbyMusic;
        public bool GameEffect;
        public bool GameMusic;
        public float LobbyEffectVolume;
        public float LobbyMusicVolume;
        public float GameEffectVolume;
        public float GameMusicVolume;
        // Account-level: stored in localconfig_{accountId}.txt after LoadAccount().
        // Kept here for legacy migration.
        [JsonProperty]
        private int CharacterCurrentOrder = 0;
        /// <summary>
        /// Json.NET reads and writes these private fields because of JsonProperty. Values in older
        /// global files are therefore loaded for migration, and the zeroed values are written back
        /// afterwards.
        /// </summary>
        [JsonProperty]
        private bool isAscendOrder = false;
        [JsonProperty]
        private long AnnouncementDate = 0;
        [JsonProperty]
        private string AnnouncementInfo = string.Empty;
        [JsonProperty]
        private int NowCardGameType = 0;
        public bool PrivacyPolicy;
        public string Email;
        [JsonConverter(typeof(EncryptedStringConverter))]
        public string EmailPassword;
        public string Version;
        public bool VersionCheck;

        internal void CopyLegacyAccountFieldsTo(LocalAccountInfo account)
        {
            account.CharacterCurrentOrder = CharacterCurrentOrder;
            account.isAscendOrder = isAscendOrder;
            account.AnnouncementDate = AnnouncementDate;
            // A null announcement string becomes empty in the account copy.
            account.AnnouncementInfo = AnnouncementInfo ?? string.Empty;
            account.NowCardGameType = NowCardGameType;
        }

        internal void ClearLegacyAccountFields()
        {
            // Clears only the five legacy account fields. Device settings, Pipes and Version are
            // left alone.
            CharacterCurrentOrder = 0;
            isAscendOrder = false;
            AnnouncementDate = 0;
            AnnouncementInfo = string.Empty;
            NowCardGameType = 0;
        }
    }

    [Serializable]
    public class GetLocalConfigInfo
    {
        public LocalConfigInfo Config;
    }

    [Serializable]
    public class LocalAccountInfo
    {
        public int CharacterCurrentOrder;
        public bool isAscendOrder = false;
        public long AnnouncementDate;
        public string AnnouncementInfo = string.Empty;
        public int NowCardGameType;
    }

    [Serializable]
    public class GetLocalAccountInfo
    {
        public LocalAccountInfo Account;
    }

    internal static class LocalSecret
    {
        /// <summary>
        /// Decrypt returns any value without this prefix unchanged.
        /// </summary>
        private const string Prefix = "enc:";

        /// <summary>
        /// 32-byte AES key, derived by SHA-256 from a fixed passphrase.
        /// </summary>
        private static readonly byte[] Key = System.Security.Cryptography.SHA256.Create()
            .ComputeHash(System.Text.Encoding.UTF8.GetBytes("LOCAL_CONFIG_KEY_PLACEHOLDER"));

        /// <summary>
        /// 加密為 "enc:" + base64(IV+ciphertext)。null/empty → 直接返回。
        /// </summary>
        public static string Encrypt(string plain)
        {
            // Null and empty strings are stored as they are, without the prefix.
            if (string.IsNullOrEmpty(plain)) return plain;
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = Key;
            // A fresh random IV per call means the same plaintext produces different stored text
            // on each save.
            aes.GenerateIV();
            using var encryptor = aes.CreateEncryptor();
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(plain);
            var cipher = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            // The payload is the IV followed by the ciphertext. For example, 5 UTF-8 bytes pad to
            // one 16-byte block, which with the 16-byte IV makes a 32-byte payload, encoded as 44
            // base64 characters after "enc:".
            var payload = new byte[aes.IV.Length + cipher.Length];
            System.Buffer.BlockCopy(aes.IV, 0, payload, 0, aes.IV.Length);
            System.Buffer.BlockCopy(cipher, 0, payload, aes.IV.Length, cipher.Length);
            return Prefix + System.Convert.ToBase64String(payload);
        }

        /// <summary>
        /// 解密。非 "enc:" 前綴（含 null/空字串）或 base64 / 解密失敗 → 原樣返回（不拋例外）。
        /// </summary>
        public static string Decrypt(string stored)
        {
            // The prefix check is ordinal, so case differences in the prefix mean the value is not
            // treated as encrypted.
            if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, System.StringComparison.Ordinal))
                return stored;
            try
            {
                var payload = System.Convert.FromBase64String(stored.Substring(Prefix.Length));
                // A payload too short to hold the 16-byte IV is returned as stored.
                if (payload.Length < 16) return stored;
                using var aes = System.Security.Cryptography.Aes.Create();
                aes.Key = Key;
                var iv = new byte[16];
                System.Buffer.BlockCopy(payload, 0, iv, 0, 16);
                aes.IV = iv;
                using var decryptor = aes.CreateDecryptor();
                // Everything after the first 16 bytes is ciphertext. Any base64 or padding error
                // falls through to the catch, which returns the stored text.
                var decrypted = decryptor.TransformFinalBlock(payload, 16, payload.Length - 16);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            catch { return stored; }
        }
    }

    /// <summary>
    /// Applied per field through the JsonConverter attributes on LocalConfigInfo.
    /// </summary>
    internal class EncryptedStringConverter : JsonConverter<string>
    {
        public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer)
            => writer.WriteValue(LocalSecret.Encrypt(value));

        public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
            => LocalSecret.Decrypt(reader.Value as string);
    }

    [Serializable]
    public class PipesInfo
    {
        public string demoPipe;
        public int e;
        public List<string> pipes;
        public PipesVersionInfo version;

        public bool IsSkillTest;
        public string legalUrl;
        public string privacyUrl;
        public string termsUrl;

        /// <summary>
        /// 取當前平台的 Demo 強制更新版本號；version 欄位為空則 null（callsite 走 fallback）。
        /// </summary>
        public string GetDemoVersion()
        {
            // Returns null when version or its Demo entry is missing.
            return GetPlatformVersion(version?.Demo);
        }

        /// <summary>
        /// 取當前平台的 Master（自然更新下限）版本號；version 欄位為空則 null。
        /// </summary>
        public string GetMasterVersion()
        {
            return GetPlatformVersion(version?.Master);
        }

        private static string GetPlatformVersion(PipesVersionPlatform platform)
        {
            if (platform == null)
                return null;

            // iPhone uses the Ios field. Android and every other platform, including the editor,
            // use the Android field.
            return UnityEngine.Application.platform switch
            {
                RuntimePlatform.IPhonePlayer => platform.Ios,
                RuntimePlatform.Android => platform.Android,
                _ => platform.Android
            };
        }
    }

    [Serializable]
    public class PipesVersionInfo
    {
        public PipesVersionPlatform Master;
        public PipesVersionPlatform Demo;
    }

    [Serializable]
    public class PipesVersionPlatform
    {
        public string Ios;
        public string Android;
        public string AppleStore;
        public string GoogleStore;
    }
}
