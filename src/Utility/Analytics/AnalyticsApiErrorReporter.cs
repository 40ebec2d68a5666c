/*
 * Turns failed HTTP requests into api_error analytics events. Report handles a finished
 * UnityWebRequest and ReportException a thrown exception; each picks a type and an error_code.
 * Both pass through Send, which reduces the URL to its path, asks AnalyticsApiErrorThrottle
 * whether that endpoint may be reported, and logs to AnalyticsService if one is registered. Both
 * public entry points catch everything, so reporting never throws into the request code.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using Utility.Analytics;

namespace Utility.Analytics
{
    /// <summary>
    /// API 請求失敗 → 分析事件 api_error。
    ///
    /// 事件欄位：
    ///   endpoint（只取 path，不含 host 與 query）／http_code（0 = 無 HTTP 回應）／
    ///   error_code（失敗結果或例外型別名稱）／type（分類）。
    /// 同 endpoint 由 AnalyticsApiErrorThrottle 節流。
    ///
    /// AnalyticsService 未註冊時略過；上報失敗一律 Debug.LogWarning 後略過，不影響 HTTP 回呼或遊戲。
    /// </summary>
    public static class AnalyticsApiErrorReporter
    {
        /// <summary>
        /// Status codes that Classify maps to "auth"; 500 through 599 inclusive map to "server".
        /// </summary>
        private const long HttpUnauthorized = 401L;
        private const long HttpForbidden = 403L;
        private const long HttpServerErrorMin = 500L;
        private const long HttpServerErrorMax = 599L;

        // 錯誤訊息中的逾時關鍵字
        private const string TimeoutKeyword = "timeout";
        /// <summary>
        /// Case-insensitive substrings that IsTimeout searches for in the request error text;
        /// "Connection timed out" matches the second.
        /// </summary>
        private const string TimedOutKeyword = "timed out";

        /// <summary>
        /// 上報 UnityWebRequest 失敗。
        /// 呼叫端責任：只在「非成功」時呼叫。
        /// http_code 取 request.responseCode。
        /// </summary>
        public static void Report(string url, UnityWebRequest request)
        {
            try
            {
                if (request == null)
                {
                    return; // 無資料可上報，略過
                }

                // error_code is the Result enum name, such as "ProtocolError", while type comes
                // from the status code, result and error text.
                string type = Classify(request.result, request.responseCode, request.error);
                Send(url, request.responseCode, request.result.ToString(), type);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsApiErrorReporter] Report 失敗：{e.Message}");
            }
        }

        /// <summary>
        /// 上報請求過程中拋出的例外。
        /// OperationCanceledException（取消清理）不算 API 錯誤故意不送。
        /// http_code = 0（無 HTTP 回應）；依網路狀態區分 offline / other。
        /// </summary>
        public static void ReportException(string url, Exception exception)
        {
            try
            {
                // A null exception and any OperationCanceledException, subclasses included, send
                // nothing.
                if (exception == null || exception is OperationCanceledException)
                {
                    return; // 取消清理：非 API 錯誤，不送
                }

                // Network state is read at reporting time, not when the request started; with no
                // HTTP response http_code is fixed at 0 and error_code is the exception's type
                // name.
                string type = Application.internetReachability == NetworkReachability.NotReachable
                    ? "offline"
                    : "other";
                Send(url, 0L, exception.GetType().Name, type);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsApiErrorReporter] ReportException 失敗：{e.Message}");
            }
        }

        /// <summary>
        /// 從 URL 取出 path（去掉 host、query 與 fragment）；無法取得時回 "unknown"。
        /// </summary>
        public static string ToEndpoint(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "unknown";
            }

            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return uri.AbsolutePath;
            }

            // Fallback for strings Uri rejects: "api/login?x=1" becomes "api/login"; if a "://"
            // remains, everything up to the next '/' is dropped, or "/" is returned when no path
            // follows.
            string path = url;
            int queryIndex = path.IndexOfAny(new[] { '?', '#' });
            if (queryIndex >= 0)
            {
                path = path.Substring(0, queryIndex);
            }

            int schemeIndex = path.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0)
            {
                int pathIndex = path.IndexOf('/', schemeIndex + 3);
                path = pathIndex >= 0 ? path.Substring(pathIndex) : "/";
            }

            // Only a string starting with '?' or '#' can reach here empty, and it reports as
            // "unknown".
            return string.IsNullOrEmpty(path) ? "unknown" : path;
        }

        /// <summary>
        /// Checks run in order, so the status code wins over the transport result. A 503 is
        /// "server" even if its error text mentions a timeout, and a ConnectionError without
        /// timeout text is "offline". A 404 with plain error text ends as "other".
        /// </summary>
        private static string Classify(UnityWebRequest.Result result, long httpCode, string error)
        {
            // 401/403 = 登入授權類
            if (httpCode == HttpUnauthorized || httpCode == HttpForbidden)
            {
                return "auth";
            }

            // 5xx = server 服務異常
            if (httpCode >= HttpServerErrorMin && httpCode <= HttpServerErrorMax)
            {
                return "server";
            }

            if (result == UnityWebRequest.Result.ConnectionError)
            {
                if (IsTimeout(error))
                {
                    return "timeout";
                }

                return "offline"; // 其餘連線錯誤視為離線
            }

            if (IsTimeout(error))
            {
                return "timeout";
            }

            return "other";
        }

        private static bool IsTimeout(string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                return false;
            }

            return error.IndexOf(TimeoutKeyword, StringComparison.OrdinalIgnoreCase) >= 0
                   || error.IndexOf(TimedOutKeyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Send(string url, long httpCode, string errorCode, string type)
        {
            string endpoint = ToEndpoint(url);
            // The throttle is asked before the service lookup and is keyed by the reduced path, so
            // different query strings on one path share an entry.
            if (!AnalyticsApiErrorThrottle.TryPass(endpoint))
            {
                return;
            }

            if (!GeneralServiceLocator.Inst.TryGetService(out AnalyticsService analyticsService))
            {
                return; // AnalyticsService 未註冊時略過
            }

            analyticsService.Log("api_error",
                ("endpoint", endpoint),
                ("http_code", httpCode),
                ("error_code", errorCode),
                ("type", type));
        }
    }
}
