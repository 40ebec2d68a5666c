/*
 * Sends one GET for pipes data and turns every failure into a null result. FetchAsync joins
 * protocol, domain and path by plain concatenation, then polls the request once per Update tick
 * until it finishes or is canceled. It checks the HTTP result before deserializing the body with
 * Newtonsoft.Json.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Utility;

namespace BaseService {
    /// <summary>
    /// 取 pipes：GET {protocol}{domain}/api/pipes。
    /// 任何失敗（連線/HTTP/解析失敗）一律 return null 並吞掉例外。
    /// </summary>
    public static class PipesApi {
        private const string PipesPath = "/api/pipes";

        /// <summary>
        /// 取 pipes。成功回 PipesInfo；失敗（任何例外、HTTP 非成功、解析失敗、取消）一律 return null。
        /// </summary>
        /// <param name="protocol">URL 前綴（例如協定）</param>
        /// <param name="domain">PipesDomain；空則直接 return null</param>
        /// <param name="timeoutSec">請求逾時秒數（最少 1 秒）</param>
        /// <param name="ct">取消權杖</param>
        public static async UniTask<PipesInfo> FetchAsync(string protocol, string domain, int timeoutSec, CancellationToken ct = default) {
            if (string.IsNullOrEmpty(domain)) {
                return null;
            }

            // No separator is added, so protocol must carry everything before the domain, such as
            // a scheme with its "://".
            string url = protocol + domain + PipesPath;
            using var req = UnityWebRequest.Get(url);
            // Values below 1 are raised to 1; for example, 0 becomes a one-second timeout.
            req.timeout = Math.Max(1, timeoutSec);
            try {
                var op = req.SendWebRequest();
                while (!op.isDone) {
                    await UniTask.Yield(timing: Cysharp.Threading.Tasks.PlayerLoopTiming.Update,
                                        cancellationToken: ct);
                }
            } catch (OperationCanceledException) {
                // Cancellation arrives as an exception from Yield. A still-running request is
                // aborted, and the using declaration disposes it on return.
                if (!req.isDone) {
                    req.Abort();
                }
               
                return null;
            } catch (Exception ex) {
                Debug.LogWarning($"[PipesApi] 取 pipes 例外 {url}: {ex.Message}");
                return null;
            }

            if (req.result != UnityWebRequest.Result.Success) {
                Debug.LogWarning($"[PipesApi] 取 pipes 失敗 {url} ({req.result}, code:{req.responseCode})");
                return null;
            }

            try {
                var info = JsonConvert.DeserializeObject<PipesInfo>(req.downloadHandler.text);
                // A body holding the JSON literal null deserializes to null, so it is logged and
                // returned without an exception.
                if (info == null) {
                    Debug.LogWarning($"[PipesApi] pipes 解析為空 {url}");
                }

                return info;
            } catch (Exception ex) {
                Debug.LogWarning($"[PipesApi] pipes JSON 解析失敗 {url}: {ex.Message}");
                return null;
            }
        }
    }
}
