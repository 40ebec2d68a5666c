/*
 * Talks to the support-center backend over HTTP and gathers the client data attached to a ticket.
 * SupportApiClient builds URLs from a base-URL delegate, sends GET and POST requests through
 * UnityWebRequest, and turns every outcome, exceptions included, into a SupportResponse whose JSON
 * is parsed only when first read. Submitting a ticket fetches a session token, posts the body,
 * then retries once after a session error and once after a short 503 wait, with a flag letting
 * only one submission run at a time. SupportCategory and SupportLimits are filled from server
 * JSON, and SupportClientInfo resolves locale, localized text, tokens, account and the diagnostic
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Lobby
{
    /// <summary>
    /// 支援中心規格裡「8. 類別清單」（下拉選單與匿名分級建單都從這份來，不可寫死）。
    /// </summary>
    public class SupportCategory
    {
        public string Code = "";

        public string Name = "";

        /// <summary>
        /// 勾選才需要訂單編號（儲值／轉帳／禮品卡／退款類）。
        /// </summary>
        public bool RequireOrderId;

        /// <summary>
        /// 檢舉類才需要填被檢舉對象。
        /// </summary>
        public bool RequireTarget;
    }

    /// <summary>
    /// 「limits」欄位級上限，格子上的字數計數器與送出前檢查都吃這份，不寫死常數。
    /// </summary>
    public class SupportLimits
    {
        /// <summary>
        /// Defaults stay in force until Apply finds a value for the matching key.
        /// </summary>
        public int SubjectMin = 2;

        public int SubjectMax = 100;

        public int BodyMin = 1;

        public int BodyMax = 2000;

        public int EmailMax = 190;

        public bool EmailRequired;

        public int OrderIdMax = 128;

        public int ScreenshotMax = 5;

        public int ScreenshotMaxBytes = 3145728;

        public int PageSize = 20;

        public void Apply(JObject limits)
        {
            // A null limits object leaves every field unchanged.
            if (limits == null)
            {
                return;
            }

            // Each key that is missing or null keeps the current value, so a partial object only
            // overrides what it contains; for example, {"body_max":500} changes BodyMax alone.
            SubjectMin = limits.Value<int?>("subject_min") ?? SubjectMin;
            SubjectMax = limits.Value<int?>("subject_max") ?? SubjectMax;
            BodyMin = limits.Value<int?>("body_min") ?? BodyMin;
            BodyMax = limits.Value<int?>("body_max") ?? BodyMax;
            EmailMax = limits.Value<int?>("email_max") ?? EmailMax;
            EmailRequired = limits.Value<bool?>("email_required") ?? EmailRequired;
            OrderIdMax = limits.Value<int?>("order_id_max") ?? OrderIdMax;
            ScreenshotMax = limits.Value<int?>("screenshot_max") ?? ScreenshotMax;
            ScreenshotMaxBytes = limits.Value<int?>("screenshot_max_bytes") ?? ScreenshotMaxBytes;
            // The page size comes from a key named differently from the field.
            PageSize = limits.Value<int?>("my_reports_page_size") ?? PageSize;
        }
    }

    public struct SupportResponse
    {
        /// <summary>
        /// True only when the request result is Success; a 4xx or 5xx reply is false but still
        /// carries its status in Code and its body in Text.
        /// </summary>
        public bool Ok;

        /// <summary>
        /// HTTP 狀態碼；Fail 建立的回應為 0。
        /// </summary>
        public long Code;

        public string Text;

        /// <summary>
        /// Whole seconds from the Retry-After header; 0 when the header is absent or not an
        /// integer, and in Fail responses.
        /// </summary>
        public int RetryAfterSec;

        private JObject _json;

        private bool _parsed;

        /// <summary>
        /// Parses Text on first access and caches the result on this instance; empty text, invalid
        /// JSON or a non-object body gives null. Because this is a struct, a copy taken before the
        /// first read parses again on its own.
        /// </summary>
        public JObject Json
        {
            get
            {
                if (!_parsed)
                {
                    _json = SupportApiClient.ParseObject(Text);
                    _parsed = true;
                }

                return _json;
            }
        }

        /// <summary>
        /// 規格的錯誤欄位，沒有就回空字串。
        /// </summary>
        public string Error => Json?.Value<string>("error") ?? "";

        /// <summary>
        /// Code 0 marks outcomes that never got an HTTP status, such as the submit guard or a
        /// caught exception; the message is normally not JSON, so Json is null and Error is empty.
        /// </summary>
        public static SupportResponse Fail(string message)
        {
            return new SupportResponse
            {
                Ok = false,
                Code = 0,
                Text = message
            };
        }
    }

    /// <summary>
    /// 下面所有方法都跑主執行緒（UnityWebRequest + UniTask），直接 await 即可。
    /// </summary>
    public class SupportApiClient
    {
        /// <summary>
        /// Paths begin with a slash and are appended to BaseUrl, which has any trailing slash
        /// removed.
        /// </summary>
        public const string PathCategories = "/api/v1/support/categories";

        public const string PathTickets = "/api/v1/support/tickets";

        public const string PathSession = "/api/v1/support/session";

        public const string PathHealth = "/health";

        private const string HeaderSession = "X-Support-Session";

        private const string HeaderGameToken = "X-Game-Token";

        /// <summary>
        /// 503 自動重試只吃 1～10 秒，超過代表 server 真的壞，不該在玩家面前卡住。
        /// </summary>
        private const int MaxAutoRetryAfterSec = 10;

        /// <summary>
        /// Applied as the UnityWebRequest timeout on every request.
        /// </summary>
        private const int RequestTimeoutSec = 20;

        /// <summary>
        /// Both delegates are invoked on each request, so a change to the base URL or token takes
        /// effect on the next call.
        /// </summary>
        private readonly Func<string> _baseUrl;

        private readonly Func<string> _gameToken;

        /// <summary>
        /// Set for the whole of SubmitTicketAsync and cleared in its finally block; all calls run
        /// on the main thread, so a plain bool is enough.
        /// </summary>
        private bool _submitting;

        /// <summary>
        /// 依遊戲環境組出 support 後端位置（不含結尾斜線）：優先用 StaticData 設的 Domain，
        /// 沒有才依環境退回預設域名。
        /// </summary>
        public static string EnvironmentBaseUrl
        {
            get
            {
                // A non-empty Domain wins; otherwise the host is chosen by whether the environment
                // is Release, and a missing StaticData takes the non-Release host.
                string gameUrl = Utility.Singleton.Singleton<Utility.StaticData>.Inst?.Domain;
                if (string.IsNullOrEmpty(gameUrl))
                {
                    gameUrl = Utility.Singleton.Singleton<Utility.StaticData>.Inst != null
                              && Utility.Singleton.Singleton<Utility.StaticData>.Inst.Environment == Utility.Environment.Release
                        ? "qa.support-host.example"
                        : "dev.support-host.example";
                }

                return "https://" + gameUrl + "/support";
            }
        }

        /// <summary>
        /// Either delegate may be null; BaseUrl and GameToken then read as empty strings.
        /// </summary>
        public SupportApiClient(Func<string> baseUrl, Func<string> gameToken)
        {
            _baseUrl = baseUrl;
            _gameToken = gameToken;
        }

        /// <summary>
        /// Trims whitespace, then trailing slashes, so a base ending in "/support/" becomes
        /// "/support" and paths join without a double slash.
        /// </summary>
        public string BaseUrl => (_baseUrl?.Invoke() ?? "").Trim().TrimEnd('/');

        public string GameToken => _gameToken?.Invoke() ?? "";

        public bool IsSubmitting => _submitting;

        public string BuildUrl(string path, string query)
        {
            // The query string is appended as given with no escaping.
            return string.IsNullOrEmpty(query) ? BaseUrl + path : BaseUrl + path + "?" + query;
        }

        public UniTask<SupportResponse> GetCategoriesAsync(string locale)
        {
            // Categories are fetched without the game token; the locale is inserted into the query
            // unescaped.
            return GetJson(BuildUrl(PathCategories, "locale=" + locale), null);
        }

        public UniTask<SupportResponse> GetTicketsAsync(string locale, int page, int perPage)
        {
            return GetJson(
                BuildUrl(PathTickets, $"locale={locale}&page={page}&per_page={perPage}"),
                GameToken);
        }

        public UniTask<SupportResponse> GetTicketAsync(string ticketNo, string locale)
        {
            return GetJson(
                BuildUrl(PathTickets + "/" + UnityWebRequest.EscapeURL(ticketNo), "locale=" + locale),
                GameToken);
        }

        /// <summary>
        /// 送單主流程：取 session → 帶上 token 送 POST → session 失效（401）或伺服器忙碌（503）各重做一次。
        /// </summary>
        public async UniTask<SupportResponse> SubmitTicketAsync(
            JObject body,
            Action<string> onProgress,
            CancellationToken token)
        {
            // A second call while one is pending returns at once with Code 0 and makes no request.
            if (_submitting)
            {
                return SupportResponse.Fail("SUBMITTING");
            }

            _submitting = true;
            try
            {
                // The body is serialized once and the same JSON is sent on every attempt.
                string json = body.ToString();
                // May be null, in which case the post goes out without a session header.
                string session = await FetchSessionTokenAsync();
                SupportResponse response = await PostJson(BuildUrl(PathTickets, null), json, session, GameToken);

                // A 401 is retried only when the error field names an expired or invalid session;
                // any other 401 is returned as it is.
                if (response.Code == 401 && IsSessionError(response))
                {
                    onProgress?.Invoke("連線憑證已失效，重新取得後再送一次…");
                    session = await FetchSessionTokenAsync();
                    response = await PostJson(BuildUrl(PathTickets, null), json, session, GameToken);
                }

                // Checked against the latest response, so a session retry can be followed by a 503
                // retry, making at most three posts. A Retry-After of 10 waits and retries; 0 or
                // 11 returns the 503 unchanged.
                if (response.Code == 503 && response.RetryAfterSec > 0 && response.RetryAfterSec <= MaxAutoRetryAfterSec)
                {
                    onProgress?.Invoke($"伺服器忙碌中，{response.RetryAfterSec} 秒後自動重試…");
                    // Cancelling the token makes the delay throw OperationCanceledException out of
                    // this method; the finally block still clears the flag.
                    await UniTask.Delay(TimeSpan.FromSeconds(response.RetryAfterSec), cancellationToken: token);
                    // Reuses the session from the previous attempt rather than fetching a new one.
                    response = await PostJson(BuildUrl(PathTickets, null), json, session, GameToken);
                }

                return response;
            }
            finally
            {
                _submitting = false;
            }
        }

        public static bool IsSessionError(SupportResponse response)
        {
            // Error reads the lazily parsed Json, so a body that is not JSON gives an empty string
            // and counts as no session error.
            string error = response.Error;
            return error == "SESSION_EXPIRED" || error == "SESSION_INVALID";
        }

        public static List<SupportCategory> ParseCategories(JObject root)
        {
            var result = new List<SupportCategory>();
            // A null root, a missing key or a non-array value all give an empty list.
            var array = root?["categories"] as JArray;
            if (array == null)
            {
                return result;
            }

            foreach (JToken item in array)
            {
                // Non-object entries are skipped; missing fields default to empty strings and
                // false.
                var obj = item as JObject;
                if (obj == null)
                {
                    continue;
                }

                result.Add(new SupportCategory
                {
                    Code = obj.Value<string>("code") ?? "",
                    Name = obj.Value<string>("name") ?? "",
                    RequireOrderId = obj.Value<bool?>("require_order_id") ?? false,
                    RequireTarget = obj.Value<bool?>("require_target") ?? false
                });
            }

            return result;
        }

        public static JObject ParseObject(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                // JObject.Parse throws on invalid JSON or a top-level array, and the catch turns
                // that into null.
                return JObject.Parse(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async UniTask<string> FetchSessionTokenAsync()
        {
            // The session request posts an empty body with neither session nor game token.
            SupportResponse response = await PostJson(BuildUrl(PathSession, null), string.Empty, null, null);
            if (!response.Ok)
            {
                Debug.LogWarning($"[SupportApiClient] 取 session token 失敗 HTTP {response.Code}，本次建單不帶 token：{response.Text}");
                // A failed session fetch is logged and yields null, so the ticket is still posted
                // without a session header.
                return null;
            }

            // A missing or empty token field also yields null.
            string token = response.Json?.Value<string>("token");
            return string.IsNullOrEmpty(token) ? null : token;
        }

        private static async UniTask<SupportResponse> GetJson(string url, string gameToken)
        {
            // Any exception while building or sending becomes a Fail response instead of
            // propagating.
            try
            {
                using UnityWebRequest request = UnityWebRequest.Get(url);
                if (!string.IsNullOrEmpty(gameToken))
                {
                    request.SetRequestHeader(HeaderGameToken, gameToken);
                }
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = RequestTimeoutSec;
                return await Send(request);
            }
            catch (Exception e)
            {
                return SupportResponse.Fail("Exception：" + e.Message);
            }
        }

        private static async UniTask<SupportResponse> PostJson(string url, string json, string sessionToken, string gameToken)
        {
            try
            {
                // UnityWebRequest.Put attaches the bytes as the upload, then the method is
                // switched to POST; an empty string sends a zero-length body.
                byte[] payload = Encoding.UTF8.GetBytes(json);
                using UnityWebRequest request = UnityWebRequest.Put(url, payload);
                request.method = "POST";
                request.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    request.SetRequestHeader(HeaderSession, sessionToken);
                }
                if (!string.IsNullOrEmpty(gameToken))
                {
                    request.SetRequestHeader(HeaderGameToken, gameToken);
                }
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = RequestTimeoutSec;
                return await Send(request);
            }
            catch (Exception e)
            {
                return SupportResponse.Fail("Exception：" + e.Message);
            }
        }

        private static async UniTask<SupportResponse> Send(UnityWebRequest request)
        {
            UniTask<UnityWebRequest>.Awaiter awaiter = request.SendWebRequest().ToUniTask().GetAwaiter();
            // Polls the awaiter's IsCompleted each frame instead of awaiting it, then reads
            // status, body and headers from the request itself.
            await UniTask.WaitWhile(() => !awaiter.IsCompleted);

            bool ok = request.result == UnityWebRequest.Result.Success;
            string text = request.downloadHandler == null ? string.Empty : request.downloadHandler.text;
            // When a failed request has no body, the transport error message is used as Text.
            if (string.IsNullOrEmpty(text) && !ok)
            {
                text = request.error;
            }

            return new SupportResponse
            {
                Ok = ok,
                Code = request.responseCode,
                Text = text,
                RetryAfterSec = int.TryParse(request.GetResponseHeader("Retry-After"), out int seconds)
                    ? seconds
                    : 0
            };
        }
    }

    public enum SupportCenterEventType
    {
        AccountInvalid,

        RefreshBalance,
        ShowCanvas,
        HideCanvas,
    }

    /// <summary>
    /// 支援中心事件，透過 Utility.Event.EventMGR 廣播給訂閱者。
    /// </summary>
    public struct SupportCenterEvent
    {
        public SupportCenterEventType Type;

        private static SupportCenterEvent _event;

        /// <summary>
        /// The static instance is reused: Type is overwritten and the struct is passed by value to
        /// SendNotify.
        /// </summary>
        public static void Trigger(SupportCenterEventType type)
        {
            _event.Type = type;
            Utility.Event.EventMGR.SendNotify(_event);
        }
    }

    /// <summary>
    /// 支援中心建單時自動帶的客戶端資訊：player_id、帳號、暱稱、平台、bundle id、app version、
    /// device model、os version、locale、網路型態、scene、client_ts、平均 FPS。量不到的欄位就省略。
    /// </summary>
    public static class SupportClientInfo
    {
        // 語系判斷：zh 開頭歸 zh-TW，其餘有值歸 en，讀不到預設 zh-TW
        public static string Locale
        {
            get
            {
                // Reading the selected locale can throw; the catch falls through to the default.
                try
                {
                    // Examples: "zh-Hant" and "zh-CN" give zh-TW, "ja" gives en, and no selected
                    // locale gives zh-TW.
                    string code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code;
                    if (!string.IsNullOrEmpty(code) && code.StartsWith("zh"))
                    {
                        return "zh-TW";
                    }

                    if (!string.IsNullOrEmpty(code))
                    {
                        return "en";
                    }
                }
                catch (Exception)
                {
                }

                return "zh-TW";
            }
        }

        public static bool IsEn => Locale == "en";

        /// <summary>
        /// 支援中心自己的頁面文案：英文語系回 en，其餘回 zh。
        /// </summary>
        public static string Text(string zh, string en)
        {
            return IsEn ? en : zh;
        }

        /// <summary>
        /// 先查遊戲自己的多語系表（msgId），查不到或非支援語系就回退到 Text(zh, en)。
        /// </summary>
        public static string Text(int msgId, string zh, string en)
        {
            // The zh or en text is picked first from Locale and is returned whenever the table
            // cannot be used.
            string fallback = Text(zh, en);

            // 非遊戲執行中或非支援語系，直接回退路字串
            if (!Application.isPlaying || !IsSupportedGameLocale())
            {
                return fallback;
            }

            var data = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(msgId.ToString());
            // An empty or missing table entry also falls back.
            if (string.IsNullOrEmpty(data))
            {
                return fallback;
            }

            // 忽略空白與撇號字形差異，內容相同時用退路字串
            return Flatten(data) == Flatten(fallback) ? fallback : data;
        }

        public static string ResolveGameToken()
        {
            string token = Utility.Singleton.Singleton<Utility.CacheData>.Inst?.WebSocketToken;
            // Returns an empty string rather than null when the cache or token is absent.
            return string.IsNullOrEmpty(token) ? "" : token;
        }

        public static int ResolvePlayerId()
        {
            Utility.SelfInfo info = Utility.Singleton.Singleton<Utility.CacheData>.Inst?.SelfInfo;
            // A missing SelfInfo or an ID of zero or less gives 0, which BuildDiagnostic treats as
            // no player id.
            return info is { ID: > 0 } ? info.ID : 0;
        }

        /// <summary>
        /// 登入帳號：SelfInfo 沒帶就退路到 LocalConfig 本機登入紀錄；source 標示資料來源。
        /// </summary>
        public static string ResolveAccount(out string source)
        {
            Utility.SelfInfo info = Utility.Singleton.Singleton<Utility.CacheData>.Inst?.SelfInfo;
            if (info != null && !string.IsNullOrEmpty(info.Account))
            {
                source = "SelfInfo";
                return info.Account;
            }

            // Consulted only when SelfInfo is missing or its account is empty.
            Utility.LocalConfigInfo local = Utility.Singleton.Singleton<Utility.LocalConfig>.Inst?.GetData();
            if (local != null && !string.IsNullOrEmpty(local.Account))
            {
                source = "LocalConfig 退路（SelfInfo 那份是空的）";
                return local.Account;
            }

            // The source text is for diagnostics only; BuildDiagnostic discards it.
            source = "兩邊都空";
            return "";
        }

        public static JObject BuildDiagnostic(int playerId)
        {
            var diagnostic = new JObject();

            // Optional fields are added only when a value exists, so the object never carries
            // empty strings for them.
            if (playerId > 0)
            {
                diagnostic["player_id"] = playerId;
            }

            Utility.SelfInfo info = Utility.Singleton.Singleton<Utility.CacheData>.Inst?.SelfInfo;
            string account = ResolveAccount(out _);
            if (!string.IsNullOrEmpty(account))
            {
                diagnostic["account"] = account;
            }

            if (info != null && !string.IsNullOrEmpty(info.NickName))
            {
                diagnostic["nickname"] = info.NickName;
            }

            // Platform, locale, network type and client_ts are always present.
            diagnostic["platform"] = Application.platform.ToString();

            if (!string.IsNullOrEmpty(Application.identifier))
            {
                diagnostic["bundle_id"] = Application.identifier;
            }

            if (!string.IsNullOrEmpty(Application.version))
            {
                diagnostic["app_version"] = Application.version;
            }

            if (!string.IsNullOrEmpty(SystemInfo.deviceModel))
            {
                diagnostic["device_model"] = SystemInfo.deviceModel;
            }

            if (!string.IsNullOrEmpty(SystemInfo.operatingSystem))
            {
                diagnostic["os_version"] = SystemInfo.operatingSystem;
            }

            diagnostic["locale"] = Locale;

            // The reachability enum name is sent as text, not a measured connection type.
            diagnostic["network_type"] = Application.internetReachability.ToString();

            Scene scene = SceneManager.GetActiveScene();
            if (scene.IsValid() && !string.IsNullOrEmpty(scene.name))
            {
                diagnostic["scene"] = scene.name;
            }

            // Round-trip ISO 8601 text that includes the local offset.
            diagnostic["client_ts"] = DateTimeOffset.Now.ToString("o");

            float smoothDelta = Time.smoothDeltaTime;
            // Frame rate is the inverse of the smoothed frame time; 0.02 seconds gives 50, and a
            // zero delta omits the field.
            if (smoothDelta > 0f)
            {
                diagnostic["fps_avg"] = Mathf.RoundToInt(1f / smoothDelta);
            }

            return diagnostic;
        }

        public static string FormatDate(string iso)
        {
            // A parsable string is shown in local time as year/month/day; an unparsable one is
            // returned unchanged, and null becomes an empty string.
            return DateTime.TryParse(iso, out DateTime date) ? date.ToLocalTime().ToString("yyyy/MM/dd") : iso ?? "";
        }

        private static bool IsSupportedGameLocale()
        {
            string code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code;
            // Only these three codes use the game's table; everything else relies on the built-in
            // zh and en strings.
            return code == "en" || code == "zh-Hant" || code == "zh-TW";
        }

        /// <summary>
        /// Removes all whitespace and maps the right single quote to a plain apostrophe, so "Don’t
        /// go" and "Don't go" both become "Don'tgo" and compare equal.
        /// </summary>
        private static string Flatten(string text)
        {
            var sb = new StringBuilder(text.Length);

            foreach (char c in text)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c == '\u2019' ? '\'' : c);
                }
            }

            return sb.ToString();
        }
    }
}
