/*
 * Sends Facebook App Events from static state: purchases through FB.LogPurchase and everything
 * else through FB.LogAppEvent. Every log call ends in Enqueue, which drops bot-account events,
 * sends at once when the SDK is initialized and otherwise keeps up to 20 events in order.
 * Initialize requests FB.Init once. OnInitComplete then applies the ATT-based tracking setting,
 * activates the app and flushes the queue. Registration and tutorial events go out once per player
 * id through PlayerPrefs flags, and purchases are de-duplicated against the last 20 transaction
 * ids.
 */
using System;
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 送 Meta／Facebook App Events：
    /// 買斷走 <see cref="Facebook.Unity.FB.LogPurchase(decimal,string,Dictionary{string, object})"/>，
    /// 其他事件走一般 <see cref="Facebook.Unity.FB.LogAppEvent"/>。
    ///
    /// <para>FB SDK 初始化前送的事件先暫存，初始化完成後補送。</para>
    /// <para>假帳號（<see cref="AnalyticsService.IsBotAccount"/>）的 App Events 一律不送。</para>
    /// </summary>
    public static class MetaAppEvents
    {
        /// <summary><c>FB.Init</c> 前送的事件上限，打滿丟最舊</summary>
        const int MaxPendingEvents = 20;

        /// <summary>買斷去重保留筆數</summary>
        const int MaxRecentTransactions = 20;

        /// <summary>「完成註冊」已送出的 PlayerPrefs key 前綴（後接 player id）</summary>
        const string RegistrationSentPrefsKeyPrefix = "MetaEvents_RegistrationSent_";

        /// <summary>「完成教學」已送出的 PlayerPrefs key 前綴（後接 player id）</summary>
        const string TutorialSentPrefsKeyPrefix = "MetaEvents_TutorialSent_";

        /// <summary>PlayerPrefs 旗標：已送過</summary>
        const int PrefsFlagOn = 1;

        /// <summary>買斷事件的 <c>fb_content_type</c></summary>
        const string ContentTypeProduct = "product";

        /// <summary><c>fb_success</c> 的值</summary>
        const int SuccessValue = 1;

        /// <summary>待送佇列（FB SDK 初始化之前暫存，最多 <see cref="MaxPendingEvents"/> 筆）</summary>
        static readonly List<PendingEvent> _pendingEvents = new List<PendingEvent>();

        /// <summary>最近送過的買斷 transaction id（去重）</summary>
        static readonly List<string> _recentTransactions = new List<string>();

        /// <summary><c>FB.Init</c> 已呼叫、回呼還沒回來</summary>
        static bool _isInitRequested;

        /// <summary>ATT 是否為 Authorized</summary>
        static bool _isTrackingEnabled;

        /// <summary>
        /// Meta SDK 是否已完成初始化；未就緒時送出的事件會暫存等回呼。
        /// </summary>
        public static bool IsReady
        {
            get
            {
                try
                {
                    // Any exception from the SDK check is read as not ready, so events are queued
                    // instead of failing.
                    return Facebook.Unity.FB.IsInitialized;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 依 ATT 狀態設定廣告追蹤並初始化 FB SDK（回呼裡接 <c>FB.ActivateApp</c>）；已初始化時只更新廣告追蹤設定。
        /// </summary>
        public static void Initialize(NativeAttBridge.AttStatus attStatus)
        {
            // Stored first so both the already-initialized path and the later init callback use
            // the latest ATT answer. Only Authorized enables tracking.
            _isTrackingEnabled = attStatus == NativeAttBridge.AttStatus.Authorized;

            try
            {
                if (Facebook.Unity.FB.IsInitialized)
                {
                    ApplyAdvertiserTracking();
                    return;
                }

                // A second call while an init is in flight only updates the stored flag, and
                // OnInitComplete applies it.
                if (_isInitRequested)
                {
                    return;
                }

                _isInitRequested = true;
                Facebook.Unity.FB.Init(OnInitComplete);
            }
            catch (Exception exception)
            {
                // The request flag is reset on failure so the next Initialize can call FB.Init
                // again.
                _isInitRequested = false;
                UnityEngine.Debug.LogWarning($"[MetaAppEvents] FB.Init 失敗：{exception.Message}");
            }
        }

        /// <summary>回前景時送 App 啟動事件。</summary>
        public static void OnAppResume()
        {
            try
            {
                // Before initialization this does nothing. The first activation happens in
                // OnInitComplete instead.
                if (Facebook.Unity.FB.IsInitialized)
                {
                    Facebook.Unity.FB.ActivateApp();
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[MetaAppEvents] ActivateApp（回前景）失敗：{exception.Message}");
            }
        }

        /// <summary>每個玩家只送一次的「完成註冊」：<c>fb_registration_method</c> 帶登入方式。</summary>
        public static void LogCompleteRegistration(string method)
        {
            // The PlayerPrefs flag is set before Enqueue. If the event is then dropped for a bot
            // account or a full queue, it is not sent again for that player.
            if (!TryMarkOncePerPlayer(RegistrationSentPrefsKeyPrefix))
            {
                return;
            }

            // fb_registration_method is left out when method is empty, but the event still goes
            // out.
            var parameters = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(method))
            {
                parameters["fb_registration_method"] = method;
            }

            Enqueue(new PendingEvent("fb_mobile_complete_registration", parameters));
        }

        /// <summary>每個玩家只送一次的「完成教學」：只帶 <c>fb_success</c>。</summary>
        public static void LogTutorialCompletion()
        {
            if (!TryMarkOncePerPlayer(TutorialSentPrefsKeyPrefix))
            {
                return;
            }

            var parameters = new Dictionary<string, object>
            {
                { "fb_success", SuccessValue },
            };
            Enqueue(new PendingEvent("fb_mobile_tutorial_completion", parameters));
        }

        /// <summary>
        /// 買斷成功：送 <c>fb_mobile_purchase</c>，<c>fb_content_id</c> 帶商品 id。
        /// 帶 <c>transactionId</c> 時，同一筆交易再送不會重複送事件。
        /// </summary>
        public static void LogPurchase(decimal amount, string currency, string productId, string transactionId)
        {
            // Zero or negative amounts and a missing currency are rejected before the
            // de-duplication check, so they use no transaction slot.
            if (amount <= 0 || string.IsNullOrEmpty(currency))
            {
                UnityEngine.Debug.LogWarning($"[MetaAppEvents] 購買金額／幣別取不到，不送 fb_mobile_purchase（productId={productId} amount={amount} currency={currency}）");
                return;
            }

            if (!string.IsNullOrEmpty(transactionId))
            {
                // A linear scan over at most 20 ids. When the list is full the oldest id is
                // evicted, so an id older than the last 20 distinct ones would be sent again.
                if (_recentTransactions.Contains(transactionId))
                {
                    return;
                }

                if (_recentTransactions.Count >= MaxRecentTransactions)
                {
                    _recentTransactions.RemoveAt(0);
                }
                _recentTransactions.Add(transactionId);
            }

            var parameters = new Dictionary<string, object>
            {
                { "fb_content_type", ContentTypeProduct },
            };
            if (!string.IsNullOrEmpty(productId))
            {
                parameters["fb_content_id"] = productId;
            }

            Enqueue(PendingEvent.Purchase(amount, currency, parameters));
        }

        static void OnInitComplete()
        {
            // Cleared before anything else, so a failed init can be requested again.
            _isInitRequested = false;
            try
            {
                // On a failed init the return skips the flush, and queued events stay in memory.
                if (!Facebook.Unity.FB.IsInitialized)
                {
                    UnityEngine.Debug.LogWarning("[MetaAppEvents] FB SDK 初始化失敗，App Events 不會送出");
                    return;
                }

                ApplyAdvertiserTracking();
                Facebook.Unity.FB.ActivateApp();
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[MetaAppEvents] 初始化後 ActivateApp 失敗：{exception.Message}");
            }

            // The flush also runs when ActivateApp threw, because the catch falls through. Events
            // go out in the order they were queued.
            for (int i = 0; i < _pendingEvents.Count; i++)
            {
                Send(_pendingEvents[i]);
            }
            _pendingEvents.Clear();
        }

        static void ApplyAdvertiserTracking()
        {
            try
            {
                Facebook.Unity.FB.Mobile.SetAdvertiserTrackingEnabled(_isTrackingEnabled);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[MetaAppEvents] SetAdvertiserTrackingEnabled 失敗：{exception.Message}");
            }
        }

        static void Enqueue(PendingEvent pendingEvent)
        {
            // 假帳號不送
            if (IsBotAccount())
            {
                return;
            }

            // Bot status is checked only at enqueue time, so events queued before an account is
            // flagged are still sent in the flush.
            if (IsReady)
            {
                Send(pendingEvent);
                return;
            }

            // With 20 events queued, the oldest is removed before adding, so the newest 20 are
            // kept.
            if (_pendingEvents.Count >= MaxPendingEvents)
            {
                UnityEngine.Debug.LogWarning($"[MetaAppEvents] FB SDK 未就緒，佇列已滿 {MaxPendingEvents} 筆，丟掉最舊的 {_pendingEvents[0].EventName}");
                _pendingEvents.RemoveAt(0);
            }
            _pendingEvents.Add(pendingEvent);
        }

        static void Send(PendingEvent pendingEvent)
        {
            try
            {
                if (pendingEvent.IsPurchase)
                {
                    Facebook.Unity.FB.LogPurchase(pendingEvent.Amount, pendingEvent.Currency, pendingEvent.Parameters);
                }
                else
                {
                    // The null argument means no value-to-sum is attached to non-purchase events.
                    Facebook.Unity.FB.LogAppEvent(pendingEvent.EventName, null, pendingEvent.Parameters);
                }

                // This success log always prints, whatever the environment.
                UnityEngine.Debug.Log($"[MetaAppEvents] 送出 {pendingEvent.EventName}");
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[MetaAppEvents] 送出 {pendingEvent.EventName} 失敗：{exception.Message}");
            }
        }

        static bool IsBotAccount()
        {
            // If AnalyticsService is not registered, the account counts as not a bot and events
            // are sent.
            return GeneralServiceLocator.Inst.TryGetService(out AnalyticsService analyticsService) && analyticsService.IsBotAccount();
        }

        /// <summary>
        /// 單次事件的本地去重（key 前綴 + player id，存在 PlayerPrefs）；換帳號視為新人再送一次。
        /// 已送過或還沒有 player id 時回 false。
        /// </summary>
        static bool TryMarkOncePerPlayer(string keyPrefix)
        {
            try
            {
                // A missing SelfInfo or an ID of 0 or less returns false without touching
                // PlayerPrefs. The event is skipped now and can fire on a later call once the ID
                // is known.
                int playerId = CacheData.Inst.SelfInfo?.ID ?? 0;
                if (playerId <= 0)
                {
                    UnityEngine.Debug.LogWarning($"[MetaAppEvents] {keyPrefix}：還沒有 player_id，略過");
                    return false;
                }

                // For example, the tutorial prefix and player 1234 give the key
                // MetaEvents_TutorialSent_1234. The invariant culture keeps the digits the same
                // across locales.
                string key = keyPrefix + playerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (UnityEngine.PlayerPrefs.GetInt(key, 0) == PrefsFlagOn)
                {
                    return false;
                }

                UnityEngine.PlayerPrefs.SetInt(key, PrefsFlagOn);
                UnityEngine.PlayerPrefs.Save();
                return true;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[MetaAppEvents] {keyPrefix} 去重失敗：{exception.Message}");
                // Any error returns false, so the event is skipped.
                return false;
            }
        }

        /// <summary>待送的 App Event（一般事件或買斷）</summary>
        class PendingEvent
        {
            public readonly string EventName;
            public readonly Dictionary<string, object> Parameters;
            public readonly bool IsPurchase;
            public readonly decimal Amount;
            public readonly string Currency;

            public PendingEvent(string eventName, Dictionary<string, object> parameters)
            {
                EventName = eventName;
                Parameters = parameters;
            }

            /// <summary>
            /// Reached only through Purchase, which fixes the name to fb_mobile_purchase. The
            /// public constructor leaves IsPurchase false and Amount 0.
            /// </summary>
            PendingEvent(decimal amount, string currency, Dictionary<string, object> parameters)
            {
                EventName = "fb_mobile_purchase";
                Parameters = parameters;
                IsPurchase = true;
                Amount = amount;
                Currency = currency;
            }

            public static PendingEvent Purchase(decimal amount, string currency, Dictionary<string, object> parameters)
            {
                return new PendingEvent(amount, currency, parameters);
            }
        }
    }
}
