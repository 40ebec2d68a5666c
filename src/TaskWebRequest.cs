/*
 * Wraps UnityWebRequest for the API services: GET, JSON POST or PUT (from a string, object or
 * JObject) and form upload. Each request takes its headers from a shared WebRequestConfig, uses a
 * 20-second timeout and a buffered body, and gets CreaterHandler in the Local environment. After
 * completion a TResponse is built, deserialized from the body on success, or carrying the status
 * code and error otherwise. requestStatus and the raw origin text are filled in both cases.
 * Exceptions are logged, reported to analytics and return null, which callers must test for.
 */
using Utility.Analytics;
using System;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Utility;
using Utility.Extensions;
using Utility.Singleton;
using Environment = Utility.Environment;

public class TaskWebRequest
{
    /// <summary>
    /// The config is held by reference, so Token or Language changes made after construction apply
    /// to the next request.
    /// </summary>
    readonly WebRequestConfig _webRequestConfig;

    public TaskWebRequest(WebRequestConfig config)
    {
        _webRequestConfig = config;
    }

    /// <summary>
    /// Get Api 呼叫
    /// </summary>
    public virtual async UniTask<TResponse> Get<TResponse>(string url, CancellationToken cancelToken = default,
        IProgress<float> progress = null)
        where TResponse : ResponseData, new()
    {
        try
        {
            using UnityWebRequest webRequest = UnityWebRequest.Get(url);
            // Get always logs the outgoing URL; Post logs only when isSaveLog is true, and uploads
            // don't log it.
            SendLog(url);
            
            webRequest.SetRequestHeader("Content-Type", _webRequestConfig.ContentType);
            
            // This is set without checking Token; a null Token leaves the value as just the Xtoken
            // prefix.
            webRequest.SetRequestHeader("Authorization", _webRequestConfig.Xtoken + _webRequestConfig.Token);
            
            // UnityWebRequest.timeout is in seconds; 20 is fixed here in every method.
            webRequest.timeout = 20;
            
            // A buffer handler keeps the body so downloadHandler.text can be read after
            // completion.
            webRequest.downloadHandler = new DownloadHandlerBuffer();
            ApplyCertificateHandler(webRequest);
            
            var awaiter = webRequest.SendWebRequest().ToUniTask(progress, PlayerLoopTiming.Update, cancelToken)
                .GetAwaiter();

            // Only IsCompleted is polled, once per frame, and the awaiter's result is never read,
            // so the outcome is taken from webRequest.result below.
            await UniTask.WaitWhile(() => !awaiter.IsCompleted);

            TResponse responseData = new TResponse();

            // Only Get returns null on cancellation; Post and PostUploadFile go on to build a
            // response.
            if (cancelToken.IsCancellationRequested)
            {
                return default;
            }
            
            string downloadText = webRequest.downloadHandler.text;
            if (webRequest.result == UnityWebRequest.Result.Success)
            {
                // If deserialization yields null, an empty TResponse takes its place, so a
                // successful call never returns null.
                responseData = _webRequestConfig.Deserialize<TResponse>(downloadText);
                if (responseData is null)
                {
                    responseData = new TResponse();
                }

                // Building the log string is skipped when Unity logging is off.
                if (UnityEngine.Debug.unityLogger.logEnabled)
                {
                    Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"Jsondata : {downloadText}");
                }
                
                var env = Singleton<StaticData>.Inst.Environment;
                
                // In the Local or Developer environment, the body of any URL containing "spec" is
                // handed to SpecTool.
                if ((env == Environment.Local || env == Environment.Developer) && url.Contains("spec"))
                {
                    Singleton<SpecTool>.Inst.WriteSpec(downloadText);
                }
            }
            else
            {
                // On failure the response stays an empty TResponse, with the HTTP status code and
                // the error text copied into it.
                responseData.code = webRequest.responseCode;
                responseData.message = webRequest.error;
                Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"API錯誤 : {webRequest.error}, ResponseCode : {webRequest.responseCode}");
                // Cancelled requests are not sent to the analytics reporter.
                if (!cancelToken.IsCancellationRequested)
                {
                    AnalyticsApiErrorReporter.Report(url, webRequest);
                }
            }

            // These fields are set on both paths; APIBase treats only Success as completion, and
            // origin keeps the raw text for callers.
            responseData.requestStatus = webRequest.result;
            responseData.origin = downloadText;
            return responseData;
        }
        catch (Exception ex)
        {
            // After logging and reporting, an exception becomes a null result.
            Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"API Exception 錯誤 : {ex.Message}");
            AnalyticsApiErrorReporter.ReportException(url, ex);
            return default;
        }
    }

    /// <summary>
    /// Post Api 呼叫 (Param為Json物件)
    /// </summary>
    public virtual async UniTask<TResponse> Post<TResponse>(string url, string json,
        CancellationToken cancelToken = default,
        IProgress<float> progress = null, bool isPost = true, bool isSaveLog = true)
        where TResponse : ResponseData, new()
    {
        try
        {
            byte[] jsonToSend = Encoding.UTF8.GetBytes(json);
            // Put attaches the bytes as the upload body; the method switches to POST below, or
            // stays PUT when isPost is false.
            using (UnityWebRequest webRequest = UnityWebRequest.Put(url, jsonToSend))
            {
                if (isSaveLog)
                {
                    SendLog(url,json);
                }

                if (isPost)
                {
                    webRequest.method = "POST";
                }

                webRequest.SetRequestHeader("Content-Type", _webRequestConfig.ContentType);

                // Language defaults to "zh-TW" in WebRequestConfig.
                webRequest.SetRequestHeader("Accept-Language", _webRequestConfig.Language);

                webRequest.timeout = 20;
                
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                ApplyCertificateHandler(webRequest);
                
                // Unlike in Get, Authorization is added only when Token passes this IsNull check.
                if (!(_webRequestConfig.Token.IsNull("")))
                {
                    webRequest.SetRequestHeader("Authorization", _webRequestConfig.Xtoken + _webRequestConfig.Token);
                }
                
                var awaiter = webRequest.SendWebRequest().ToUniTask(progress, PlayerLoopTiming.Update, cancelToken)
                    .GetAwaiter();

                // The polling is the same as in Get, but no cancellation return follows it here.
                await UniTask.WaitWhile(() => !awaiter.IsCompleted);

                TResponse responseData = new TResponse();
                
                string downloadText = webRequest.downloadHandler.text;
                if (webRequest.result == UnityWebRequest.Result.Success)
                {
                    responseData = _webRequestConfig.Deserialize<TResponse>(downloadText);
                    if (responseData is null)
                    {
                        responseData = new TResponse();
                    }
                    if (UnityEngine.Debug.unityLogger.logEnabled)
                    {
                        Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"Jsondata:{downloadText}");
                    }
                }
                else
                {
                    responseData.code = webRequest.responseCode;
                    responseData.message = webRequest.error;
                    Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"API錯誤 : {webRequest.error}, ResponseCode : {webRequest.responseCode}");
                    if (!cancelToken.IsCancellationRequested)
                    {
                        AnalyticsApiErrorReporter.Report(url, webRequest);
                    }
                }

                responseData.requestStatus = webRequest.result;
                responseData.origin = downloadText;
                return responseData;
            }
        }
        catch (Exception ex)
        {
            Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"API Exception 錯誤 : {ex.Message}");
            AnalyticsApiErrorReporter.ReportException(url, ex);
            return default;
        }
    }

    /// <summary>
    /// Post Api 呼叫
    /// </summary>
    public virtual async UniTask<TResponse> Post<TResponse>(string url, object data,
        CancellationToken cancelToken = default,
        IProgress<float> progress = null, bool isPost = true, bool isSaveLog = true)
        where TResponse : ResponseData, new()
    {
        // The object is serialized with the config's JSON settings and sent through the string
        // overload.
        string json = _webRequestConfig.Serialize(data);

        return await Post<TResponse>(url, json, cancelToken, progress, isPost, isSaveLog);
    }

    /// <summary>
    /// Post Api 呼叫 (Param為Json物件)
    /// </summary>
    public virtual async UniTask<TResponse> Post<TResponse>(string url, JObject json,
        CancellationToken cancelToken = default,
        IProgress<float> progress = null, bool isPost = true, bool isSaveLog = true)
        where TResponse : ResponseData, new()
    {
        // JObject.ToString gives formatted JSON text, which is passed to the string overload
        // unchanged.
        return await Post<TResponse>(url, json.ToString(), cancelToken, progress, isPost, isSaveLog);
    }

    /// <summary>
    /// Post Api 呼叫
    /// </summary>
    public virtual async UniTask<TResponse> PostUploadFile<TResponse>(string url, WWWForm form,
        CancellationToken cancelToken = default,
        IProgress<float> progress = null, bool isPost = true)
        where TResponse : ResponseData, new()
    {
        try
        {
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, form);
            // Content-Type is left to the form, because UnityWebRequest.Post builds both the body
            // and its header from it.
            if (!(_webRequestConfig.Token.IsNull("")))
            {
                webRequest.SetRequestHeader("Authorization", _webRequestConfig.Xtoken + _webRequestConfig.Token);
            }

            webRequest.timeout = 20;
            webRequest.downloadHandler = new DownloadHandlerBuffer();
            ApplyCertificateHandler(webRequest);

            var awaiter = webRequest.SendWebRequest().ToUniTask(progress, PlayerLoopTiming.Update, cancelToken)
                .GetAwaiter();

            await UniTask.WaitWhile(() => !awaiter.IsCompleted);

            TResponse responseData = new TResponse();
            
            string downloadText = webRequest.downloadHandler.text;
            if (webRequest.result == UnityWebRequest.Result.Success)
            {
                responseData = _webRequestConfig.Deserialize<TResponse>(downloadText);
                if (responseData is null)
                {
                    responseData = new TResponse();
                }

                if (UnityEngine.Debug.unityLogger.logEnabled)
                {
                    Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"Jsondata:{downloadText}");
                }
            }
            else
            {
                responseData.code = webRequest.responseCode;
                responseData.message = webRequest.error;
                Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"API錯誤 : {webRequest.error}, ResponseCode : {webRequest.responseCode}");
                if (!cancelToken.IsCancellationRequested)
                {
                    AnalyticsApiErrorReporter.Report(url, webRequest);
                }
            }

            responseData.requestStatus = webRequest.result;
            responseData.origin = downloadText;
            return responseData;
        }
        catch (Exception ex)
        {
            Log($"[<--接收API<--]" + "\n" + $"{url}" + "\n" + $"API Exception 錯誤 : {ex.Message}");
            AnalyticsApiErrorReporter.ReportException(url, ex);
            return default;
        }
    }

    /// <summary>
    /// 開發環境下允許自簽憑證。
    /// 正式/試用環境維持 Unity 預設憑證驗證。
    /// </summary>
    static void ApplyCertificateHandler(UnityWebRequest webRequest)
    {
        // Only Local gets CreaterHandler; the Developer environment keeps Unity's default
        // validation.
        if (Singleton<StaticData>.Inst.Environment == Environment.Local)
        {
            webRequest.certificateHandler = new CreaterHandler();
        }
    }

    private void Log(string msg)
    {
        Singleton<WriteLog>.Inst.WriteEditLog(msg);
    }

    /// <summary>
    /// Writes the outgoing request log; the JSON part is left out when json is null, as for GET.
    /// </summary>
    public virtual void SendLog(string url, string json = null)
    {
        if (json!=null)
        {
            Log($"[-->發送API-->]" + "\n" + $"{url}" + "\n" + $"Jsondata:{json}");
        }
        else
        {
            Log($"[-->發送API-->]" + "\n" + $"{url}");
        }
    }
}
