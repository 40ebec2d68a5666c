/*
 * Wraps Firebase Analytics so callers can send GA4 events, a user ID and user properties without
 * checking whether Firebase is ready. Every event goes through LogInternal. There, bot accounts
 * are dropped, names and values are clipped to GA4 limits, and BuildParameters puts the common
 * parameters first. The finished event is then sent at once or held in a bounded in-memory queue.
 * SetUserId and SetUserProperty also hold their latest values until OnFirebaseReady, which applies
 * the user ID, then user properties, then queued events. Account identity is kept in fields so
 * repeated SelfInfo updates re-send only what changed.
 */
using System;
using System.Collections.Generic;
using Firebase.Analytics;
using Utility.Singleton;
using Environment = Utility.Environment;

namespace Utility
{
    /// <summary>
    /// 送 GA4 事件（Firebase Analytics）。
    ///
    /// 使用方式：
    /// _generalServiceLocator.GetService<AnalyticsService>().Log("test-event",
    ///     ("item_id", 1001), ("item_name", "黃金劍"), ("amount", 1));
    ///
    /// 共通參數（player_id / app_version / data_version / platform / session_seq）由本類別自動附加，呼叫端不用帶。
    /// Firebase 還沒就緒前送的事件會先存 memory，就緒後自動補送。
    ///
    /// 假帳號（<see cref="IsBotAccount"/>）的事件一律不送，MetaAppEvents 也不送；
    /// 內部帳號的事件都附 traffic_type=internal，由後台過濾。
    /// 旗標由 <see cref="SetAccountFlags"/> 設定。
    /// </summary>
    public class AnalyticsService : IGameService, IInitializable, IDestroyable
    {
        /// <summary>假帳號的 top_id</summary>
        public const int BotTopId = 168;

        /// <summary>事件佇列上限，打滿丟最舊</summary>
        public const int MaxPendingEvents = 100;

        // 長度上限來自 GA4 官方，超過會截斷（官方配額見 firebase.google.com/docs/analytics/quotas-limits）：
        /// <summary>事件名上限（截斷）</summary>
        const int MaxEventNameLength = 40;

        /// <summary>參數名上限（截斷）</summary>
        const int MaxParamNameLength = 40;

        /// <summary>每個事件（含共通參數）參數數量上限，超過丟掉後面的</summary>
        const int MaxParamsPerEvent = 25;

        /// <summary>參數字串值上限（截斷）</summary>
        const int MaxStringValueLength = 100;

        /// <summary>使用者屬性名上限（截斷）</summary>
        const int MaxUserPropNameLength = 24;

        /// <summary>使用者屬性值上限（截斷）</summary>
        const int MaxUserPropValueLength = 36;

        /// <summary>User ID 長度上限（截斷）</summary>
        const int MaxUserIdLength = 256;

        /// <summary>跨啟動遞增的 analytics session 編號的 PlayerPrefs key</summary>
        private const string SessionSeqPrefsKey = "Analytics_SessionSeq";

        /// <summary>DataVersion 的 hotfix 標記前綴，去掉後才是乾淨的數據版號</summary>
        private const string HotFixVersionPrefix = "-";

        /// <summary>由服務自動附加的共通參數名，呼叫端不能自帶</summary>
        private static readonly string[] ReservedParams = new string[] { "player_id", "app_version", "data_version", "platform", "session_seq", "traffic_type" };

        #region 事件佇列
        /// <summary>Firebase 就緒前暫存的事件（已組好完整參數，就緒後直接送）</summary>
        private readonly Queue<PendingEvent> _pendingEvents = new Queue<PendingEvent>();

        /// <summary>Firebase 就緒前暫存的使用者屬性（後設的值覆蓋先設的）</summary>
        private readonly Dictionary<string, string> _pendingUserProps = new Dictionary<string, string>();

        /// <summary>就緒前暫存的 user ID</summary>
        private bool _hasPendingUserId;

        /// <summary>就緒前暫存的 user ID 值</summary>
        private string _pendingUserId;

        #endregion

        /// <summary>Firebase 已初始化完成</summary>
        private bool _isReady;

        /// <summary>本次啟動的 analytics session 編號</summary>
        private long _sessionSeq;

        /// <summary>數據 user 是假帳號</summary>
        private bool _isBot;

        /// <summary>數據 user 是內部帳號</summary>
        private bool _isInternal;

        /// <summary>目前掛上的 user ID</summary>
        private string _appliedUserId;

        /// <summary>記下、還沒送的登入方式</summary>
        private string _pendingLoginMethod;

        /// <summary>已送出的登入方式</summary>
        private string _appliedLoginMethod;

        /// <summary>Firebase 已初始化完成，可直接送</summary>
        public bool IsReady => _isReady;

        /// <summary>就緒前暫存中的事件數</summary>
        public int PendingEventCount => _pendingEvents.Count;

        /// <summary>本次啟動的 analytics session 編號（跨啟動遞增）</summary>
        public long SessionSeq => _sessionSeq;

        /// <summary>目前數據 user 是不是內部帳號</summary>
        public bool IsInternalAccount => _isInternal;

        /// <summary>本 session 目前掛的數據 user</summary>
        public string CurrentUserId => _appliedUserId;

        /// <summary>本 session 數據 user 的登入方式</summary>
        public string CurrentLoginMethod => _appliedLoginMethod;

        #region 初始化
        /// <summary>
        /// The order matters here. session_seq is settled first so every event logged afterwards
        /// can carry it. Then the readiness handler is attached. Last, stored events are handed to
        /// AnalyticsPendingEventStore.Flush for re-logging.
        /// </summary>
        public void Initialize(InitializeArgs args)
        {
            // Bumps the persisted counter once per service start: a stored 4 becomes _sessionSeq
            // 5, and 5 is written back. The long is clamped to int.MaxValue because PlayerPrefs
            // only stores an int. Save runs right away so the new number is on disk even if this
            // run ends early.
            _sessionSeq = UnityEngine.PlayerPrefs.GetInt(SessionSeqPrefsKey, 0) + 1;
            UnityEngine.PlayerPrefs.SetInt(SessionSeqPrefsKey, (int)Math.Min(_sessionSeq, int.MaxValue));
            UnityEngine.PlayerPrefs.Save();

            // OnFirebaseReady is the only place _isReady becomes true. Until it fires, every user
            // ID, property and event lands in the pending fields.
            FirebaseBootstrap.OnReady += OnFirebaseReady;

            // 補送上次沒送完的事件
            AnalyticsPendingEventStore.Flush(this);
        }

        /// <summary>
        /// Detaches the readiness handler and discards queued events and user properties without
        /// sending them.
        /// </summary>
        public void OnDestroyEvent()
        {
            FirebaseBootstrap.OnReady -= OnFirebaseReady;
            _pendingEvents.Clear();
            _pendingUserProps.Clear();
        }
        #endregion

        /// <summary>送一個事件（參數帶 ValueTuple）</summary>
        public void Log(string eventName, params (string key, object value)[] parameters)
        {
            // A null commonOverride means player_id and session_seq are read from the current
            // state when the parameters are built.
            LogInternal(eventName, null, parameters);
        }

        /// <summary>只給 <see cref="AnalyticsPendingEventStore"/> 回補事件用：player_id／session_seq 用當時記下的，不能掛到這次啟動的身分上</summary>
        internal void LogRestored(string eventName, string playerId, long sessionSeq, (string key, object value)[] parameters)
        {
            // A stored sequence of 0 or less is treated as unknown and replaced by this run's
            // number. The player id is used as given, so a null or empty one leaves player_id out
            // of the event.
            LogInternal(eventName, new CommonOverride(playerId, sessionSeq > 0 ? sessionSeq : _sessionSeq), parameters);
        }

        /// <summary>目前的 player id，還沒有時回 null</summary>
        public static string GetCurrentPlayerId()
        {
            // An ID of 0 counts as no player yet, so events built before login carry no player_id.
            SelfInfo selfInfo = CacheData.Inst.SelfInfo;
            if (selfInfo == null || selfInfo.ID == 0)
            {
                return null;
            }

            return selfInfo.ID.ToString();
        }

        #region 使用者屬性
        /// <summary>User ID</summary>
        public void SetUserId(string userId)
        {
            // Clips over-long IDs to 256 characters on both the pending and the direct path. Null
            // passes through untouched, which is how ClearAccountIdentity unsets the ID.
            if (userId != null && userId.Length > MaxUserIdLength)
            {
                Warn($"[AnalyticsService] user_id 超過 {MaxUserIdLength} 字，截斷");
                userId = userId.Substring(0, MaxUserIdLength);
            }

            // Before readiness only the last call is kept. The flag tells a requested null ID
            // apart from no request at all, so a pending null is still applied when Firebase is
            // ready.
            if (!_isReady)
            {
                _hasPendingUserId = true;
                _pendingUserId = userId;
                return;
            }

            ApplyUserId(userId);
        }

        /// <summary>user property</summary>
        public void SetUserProperty(string name, string value)
        {
            // Empty names are rejected before any clipping. The name is clipped to 24 characters
            // and the value to 36, and the clipped name is what keys the pending map.
            if (string.IsNullOrEmpty(name))
            {
                Warn("[AnalyticsService] 使用者屬性名是空的，略過");
                return;
            }

            name = Truncate(name, MaxUserPropNameLength, "使用者屬性名", name);
            if (value != null)
            {
                value = Truncate(value, MaxUserPropValueLength, "使用者屬性值", name);
            }

            if (!_isReady)
            {
                // Setting the same name twice before readiness keeps only the later value. A null
                // value is stored too, so a clear issued before readiness is applied later.
                _pendingUserProps[name] = value;
                return;
            }

            ApplyUserProperty(name, value);
        }

        /// <summary>
        /// 設定假帳號／內部帳號旗標。兩個旗標是獨立的：
        /// 假帳號的事件不送，內部帳號的事件附 traffic_type=internal。
        /// </summary>
        public void SetAccountFlags(bool isBot, bool isInternal)
        {
            // Only stores the flags, and they take effect on the next event built. Events already
            // queued keep the traffic_type chosen when they were built. They are still flushed
            // even if isBot later becomes true.
            _isBot = isBot;
            _isInternal = isInternal;
        }

        /// <summary>清掉帳號旗標</summary>
        public void ResetAccountFlags()
        {
            _isBot = false;
            _isInternal = false;
        }

        /// <summary>
        /// 數據 user 是不是假帳號：是的話事件不送，<see cref="MetaAppEvents"/> 也不送。
        /// </summary>
        public bool IsBotAccount() => _isBot;
        #endregion

        #region 帳號身分
        /// <summary>
        /// 把伺服器環境寫成使用者屬性 server_env。
        /// </summary>
        public void ApplyServerEnv(Environment environment, bool isDemoBuild)
        {
            SetUserProperty("server_env", GetServerEnv(environment, isDemoBuild));
        }

        /// <summary>伺服器環境 → server_env 值</summary>
        public static string GetServerEnv(Environment environment, bool isDemoBuild)
        {
            // Local maps to dev and BackendQA maps to qa. Any other environment is reported as
            // demo or prod depending on isDemoBuild, so a non-demo build on any other server
            // yields prod.
            switch (environment)
            {
                case Environment.Local:
                    return "dev";
                case Environment.BackendQA:
                    return "qa";
                default:
                    return isDemoBuild ? "demo" : "prod";
            }
        }

        /// <summary>先記下登入方式，<see cref="OnSelfInfoReceived"/> 時才送</summary>
        public void RecordLoginMethod(string loginMethod)
        {
            // Null or empty input is ignored, so a method recorded earlier survives a later empty
            // call.
            if (string.IsNullOrEmpty(loginMethod))
            {
                return;
            }

            _pendingLoginMethod = loginMethod;
        }

        /// <summary>
        /// 收到 <see cref="SelfInfo"/> 之後呼叫：
        /// 數據 user 換了就重掛 user ID，登入方式跟已送出的不同才送。
        /// </summary>
        public void OnSelfInfoReceived(int playerId)
        {
            // Non-positive IDs are ignored and the current identity stays as it is.
            if (playerId <= 0)
            {
                return;
            }

            string userId = playerId.ToString();
            // The ordinal comparison makes repeated calls for the same player a no-op.
            // _appliedUserId is updated before SetUserId, so it already shows the new ID while the
            // apply is still pending on Firebase.
            if (!string.Equals(_appliedUserId, userId, StringComparison.Ordinal))
            {
                _appliedUserId = userId;
                SetUserId(userId);
            }

            // Sent only when a method was recorded and it differs from the last one sent.
            // Recording the same method twice sends login_method once. The pending value is not
            // cleared, so it keeps serving as the comparison base.
            if (!string.IsNullOrEmpty(_pendingLoginMethod)
                && !string.Equals(_appliedLoginMethod, _pendingLoginMethod, StringComparison.Ordinal))
            {
                _appliedLoginMethod = _pendingLoginMethod;
                SetUserProperty("login_method", _pendingLoginMethod);
            }
        }

        /// <summary>
        /// 後端給的帳號屬性：is_internal 一定送，test_batch／first_app_version 有值才送。
        /// </summary>
        public void SetBackendAccountProps(bool isInternal, string testBatch, string firstAppVersion)
        {
            // Also sets the in-memory flag, so traffic_type follows the backend value from the
            // next event on. is_internal is always written as the string true or false.
            _isInternal = isInternal;
            SetUserProperty("is_internal", isInternal ? "true" : "false");

            if (!string.IsNullOrEmpty(testBatch))
            {
                SetUserProperty("test_batch", testBatch);
            }

            if (!string.IsNullOrEmpty(firstAppVersion))
            {
                SetUserProperty("first_app_version", firstAppVersion);
            }
        }

        /// <summary>登出：清掉帳號身分，切帳號時再由登入流程帶新的身分。</summary>
        public void ClearAccountIdentity()
        {
            // The fields are cleared first so the next OnSelfInfoReceived, even for the same
            // player, re-applies the user ID and login method. The nulls below go through the
            // normal setters, so they are queued like any other value while Firebase is not ready.
            _appliedUserId = null;
            _pendingLoginMethod = null;
            _appliedLoginMethod = null;

            SetUserId(null);
            SetUserProperty("login_method", null);
            SetUserProperty("is_internal", null);
            SetUserProperty("test_batch", null);
            SetUserProperty("first_app_version", null);
        }

        /// <summary><see cref="Log"/> 與 <see cref="LogRestored"/> 共用，<paramref name="commonOverride"/> 帶當時記下的身分</summary>
        private void LogInternal(string eventName, CommonOverride commonOverride, (string key, object value)[] parameters)
        {
            // 假帳號不送事件
            if (IsBotAccount())
            {
                return;
            }

            // The bot check runs before anything else, so bot events are neither sent nor queued.
            // An empty name is dropped after that, with a warning printed only in the Local
            // environment.
            if (string.IsNullOrEmpty(eventName))
            {
                Warn("[AnalyticsService] eventName 是空的，略過");
                return;
            }

            // The name is clipped to 40 characters, and the clipped name is what gets queued and
            // sent.
            eventName = Truncate(eventName, MaxEventNameLength, "事件名", eventName);

            // Parameters are built at log time, not at send time, so a queued event keeps the
            // player id, versions and internal flag from the moment it was logged.
            List<Parameter> eventParameters = BuildParameters(eventName, commonOverride, parameters);

            if (!_isReady)
            {
                // The queue is capped at 100. Logging a 101st event before readiness first
                // dequeues the oldest, so the newest 100 survive.
                if (_pendingEvents.Count >= MaxPendingEvents)
                {
                    PendingEvent dropped = _pendingEvents.Dequeue();
                    Warn($"[AnalyticsService] Firebase 未就緒，佇列已滿 {MaxPendingEvents} 筆，丟掉最舊的 {dropped.EventName}");
                }
                _pendingEvents.Enqueue(new PendingEvent(eventName, eventParameters.ToArray()));
                return;
            }

            SendEvent(eventName, eventParameters.ToArray());
        }
        #endregion

        #region 送事件
        /// <summary>
        /// Applies held state in a fixed order: user ID, then user properties, then events. Events
        /// in the flush therefore already see the ID and properties. The queue drains first-in
        /// first-out, in the order Log was called.
        /// </summary>
        void OnFirebaseReady()
        {
            _isReady = true;
            if (_hasPendingUserId)
            {
                ApplyUserId(_pendingUserId);
                _hasPendingUserId = false;
                _pendingUserId = null;
            }

            foreach (KeyValuePair<string, string> pendingUserProp in _pendingUserProps)
            {
                ApplyUserProperty(pendingUserProp.Key, pendingUserProp.Value);
            }
            _pendingUserProps.Clear();

            // The count is taken before draining because the queue is empty afterwards. It is only
            // used for the log line.
            int flushingCount = _pendingEvents.Count;
            while (_pendingEvents.Count > 0)
            {
                PendingEvent pendingEvent = _pendingEvents.Dequeue();
                SendEvent(pendingEvent.EventName, pendingEvent.Parameters);
            }

            if (flushingCount > 0)
            {
                UnityEngine.Debug.Log($"[AnalyticsService] Firebase 就緒，補送 {flushingCount} 筆事件");
            }
        }

        /// <summary>依序組共通參數跟帶入的參數，共通參數優先佔名額，超過 <see cref="MaxParamsPerEvent"/> 的丟掉</summary>
        List<Parameter> BuildParameters(string eventName, CommonOverride commonOverride, (string key, object value)[] parameters)
        {
            // Capacity is set to the 25-parameter cap. Common parameters are added first and skip
            // the cap check, so caller pairs get only the remaining slots. For example, with five
            // common parameters and 30 valid caller pairs, 20 are kept and 10 are dropped.
            List<Parameter> result = new List<Parameter>(MaxParamsPerEvent);

            AppendCommonParameters(result, commonOverride);

            // A null params array yields only the common parameters.
            if (parameters == null)
            {
                return result;
            }

            int droppedCount = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                string key = parameters[i].key;
                object parameterValue = parameters[i].value;
                // Pairs with an empty key or a null value are skipped silently and take no slot.
                if (string.IsNullOrEmpty(key) || parameterValue == null)
                {
                    continue;
                }

                // The reserved check uses the unclipped key and skips the pair, so a caller cannot
                // override a common parameter.
                if (IsReservedParam(key))
                {
                    // 共通參數一律由服務自動附加，呼叫端自帶的忽略並提示
                    Warn($"[AnalyticsService] {eventName} 自帶共通參數 {key}，已忽略（共通參數由 AnalyticsService 自動附加）");
                    continue;
                }

                // Once the list is full, later pairs are only counted for the warning, and the
                // loop keeps going.
                if (result.Count >= MaxParamsPerEvent)
                {
                    droppedCount++;
                    continue;
                }

                // The key is clipped to 40 characters after the cap check, so an over-long key
                // costs a warning but not the pair.
                key = Truncate(key, MaxParamNameLength, "參數名", eventName);
                result.Add(CreateParameter(eventName, key, parameterValue));
            }

            if (droppedCount > 0)
            {
                Warn($"[AnalyticsService] {eventName} 參數超過 {MaxParamsPerEvent} 個（含共通參數），丟掉後面 {droppedCount} 個");
            }

            return result;
        }

        /// <summary>附加共通參數：player_id、app_version、data_version、platform、session_seq，內部帳號再加 traffic_type</summary>
        void AppendCommonParameters(List<Parameter> result, CommonOverride commonOverride)
        {
            // When an override is present, its player id is used even if it is null. Restored
            // events therefore never fall back to the current player.
            string playerId = commonOverride != null ? commonOverride.PlayerId : GetCurrentPlayerId();
            if (!string.IsNullOrEmpty(playerId))
            {
                result.Add(new Parameter("player_id", playerId));
            }

            StaticData staticData = StaticData.Inst;
            // StaticData's version wins. Application.version is used only when StaticData.Inst is
            // null.
            string appVersion = staticData != null ? staticData.Version : UnityEngine.Application.version;
            if (!string.IsNullOrEmpty(appVersion))
            {
                result.Add(new Parameter("app_version", Truncate(appVersion, MaxStringValueLength, "app_version", null)));
            }

            string dataVersion = GetDataVersion(staticData);
            if (!string.IsNullOrEmpty(dataVersion))
            {
                result.Add(new Parameter("data_version", Truncate(dataVersion, MaxStringValueLength, "data_version", null)));
            }

            // platform and session_seq are added unconditionally, so every event carries at least
            // these two parameters.
            result.Add(new Parameter("platform", GetPlatform()));

            result.Add(new Parameter("session_seq", commonOverride != null ? commonOverride.SessionSeq : _sessionSeq));

            // traffic_type reads the live internal flag, for restored events as well.
            if (_isInternal)
            {
                result.Add(new Parameter("traffic_type", "internal"));
            }
        }

        /// <summary>StaticData.HotFixVersion 去掉前綴「-」才是乾淨的數據版號</summary>
        static string GetDataVersion(StaticData staticData)
        {
            // A null StaticData or an empty HotFixVersion returns null, which leaves data_version
            // out. For example, "-1.2.3 " loses one leading "-" and is then trimmed to "1.2.3". A
            // whitespace-only value ends up empty and is also left out.
            string hotFixVersion = staticData != null ? staticData.HotFixVersion : null;
            if (string.IsNullOrEmpty(hotFixVersion))
            {
                return null;
            }

            if (hotFixVersion.StartsWith(HotFixVersionPrefix, StringComparison.Ordinal))
            {
                hotFixVersion = hotFixVersion.Substring(HotFixVersionPrefix.Length);
            }

            return hotFixVersion.Trim();
        }

        /// <summary>
        /// Returns a fixed string, whatever the runtime platform is.
        /// </summary>
        static string GetPlatform()
        {
            // 本專案只跑在 iOS
            return "ios";
        }

        /// <summary>
        /// int, long, short, byte and uint widen to long, and float widens to double, to match the
        /// numeric Parameter constructors. bool is sent as 1 or 0. Every other type, including
        /// ulong, decimal, enums and strings, goes through ToString and is clipped to 100
        /// characters.
        /// </summary>
        static Parameter CreateParameter(string eventName, string key, object value)
        {
            switch (value)
            {
                case int intValue:
                    return new Parameter(key, (long)intValue);
                case long longValue:
                    return new Parameter(key, longValue);
                case short shortValue:
                    return new Parameter(key, (long)shortValue);
                case byte byteValue:
                    return new Parameter(key, (long)byteValue);
                case uint uintValue:
                    return new Parameter(key, (long)uintValue);
                case float floatValue:
                    return new Parameter(key, (double)floatValue);
                case double doubleValue:
                    return new Parameter(key, doubleValue);
                case bool boolValue:
                    return new Parameter(key, boolValue ? 1L : 0L);
                default:
                    return new Parameter(key, Truncate(value.ToString(), MaxStringValueLength, $"參數 {key} 的值", eventName));
            }
        }
        #endregion

        /// <summary>
        /// An ordinal, case-sensitive match against the six reserved names.
        /// </summary>
        static bool IsReservedParam(string key)
        {
            for (int i = 0; i < ReservedParams.Length; i++)
            {
                if (string.Equals(ReservedParams[i], key, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any exception from the SDK is caught and logged as a warning, so a failed send never
        /// reaches the caller. The success log appears only in the Local environment, but the
        /// failure warning always prints.
        /// </summary>
        static void SendEvent(string eventName, Parameter[] parameters)
        {
            try
            {
                FirebaseAnalytics.LogEvent(eventName, parameters);
                if (ShouldWarn())
                {
                    UnityEngine.Debug.Log($"[AnalyticsService] LogEvent {eventName}（{parameters.Length} 個參數）");
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsService] LogEvent {eventName} 失敗：{exception.Message}");
            }
        }

        /// <summary>
        /// Same catch-and-warn wrapping as SendEvent. The ID is passed as given, null included.
        /// </summary>
        static void ApplyUserId(string userId)
        {
            try
            {
                FirebaseAnalytics.SetUserId(userId);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsService] SetUserId 失敗：{exception.Message}");
            }
        }

        /// <summary>
        /// Same catch-and-warn wrapping. A null value is passed straight to the SDK.
        /// </summary>
        static void ApplyUserProperty(string name, string value)
        {
            try
            {
                FirebaseAnalytics.SetUserProperty(name, value);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsService] SetUserProperty {name} 失敗：{exception.Message}");
            }
        }

        /// <summary>
        /// Null or short strings come back unchanged. Longer ones keep their first maxLength
        /// characters, so a 45-character event name keeps its first 40. The warning prints the full
        /// original value together with the context.
        /// </summary>
        static string Truncate(string value, int maxLength, string label, string context)
        {
            if (value == null || value.Length <= maxLength)
            {
                return value;
            }

            Warn($"[AnalyticsService] {label}超過 {maxLength} 字，已截斷（{context}）：{value}");
            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// 開發環境（<see cref="Environment.Local"/>）才印警告
        /// </summary>
        static void Warn(string message)
        {
            if (ShouldWarn())
            {
                UnityEngine.Debug.LogWarning(message);
            }
        }

        /// <summary>
        /// Needs StaticData.Inst. Before it exists, Warn prints nothing.
        /// </summary>
        static bool ShouldWarn()
        {
            return StaticData.Inst != null && StaticData.Inst.Environment == Environment.Local;
        }

        /// <summary>Firebase 就緒前暫存的事件</summary>
        private class PendingEvent
        {
            public readonly string EventName;
            /// <summary>
            /// This is already the full built array, common parameters included, so the flush sends
            /// it without rebuilding.
            /// </summary>
            public readonly Parameter[] Parameters;

            public PendingEvent(string eventName, Parameter[] parameters)
            {
                EventName = eventName;
                Parameters = parameters;
            }
        }

        /// <summary>回補事件時用當時記下的共通參數</summary>
        private class CommonOverride
        {
            /// <summary>
            /// The identity recorded with an event, so restored events are not stamped with the
            /// current player and session.
            /// </summary>
            public readonly string PlayerId;
            public readonly long SessionSeq;

            public CommonOverride(string playerId, long sessionSeq)
            {
                PlayerId = playerId;
                SessionSeq = sessionSeq;
            }
        }
    }
}
