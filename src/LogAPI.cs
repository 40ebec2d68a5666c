/*
 * LogAPI subscribes to the event manager in Initialize and unsubscribes in OnDestroyEvent, and
 * only DoLogAPI events reach CallAPI. An upload bypasses TaskWebRequest. The log text plus a local
 * timestamp is gzip-compressed on the calling thread, then posted with a blocking HttpWebRequest
 * inside Task.Run. ParseResponse classifies the reply, and the result is queued through Loom
 * before WriteLog is told. The OnComplete and OnFailure overrides serve the inherited Call* path:
 * they raise LogResponseEvent and then Reset the token source.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Utility;
using Utility.Event;
using Utility.Singleton;
using Utility.Tool;

/// <summary>
/// Uploads compressed client logs on DoLogAPI events and reports each result to WriteLog under
/// the request's Seq.
/// </summary>
public class LogAPI : APIBase<LogConfig, InitializeArgs, LogResponseData>, IWebRequestPost<LogRequestData>, IDestroyable, IEventListener<LogEvent>
{
    public override void Initialize(InitializeArgs args)
    {
        base.Initialize(args);
        EventMGR.Subscribe(this);
    }

    public void OnDestroyEvent()
    {
        EventMGR.UnSubscribe(this);
    }
    
    private void Log(string msg)
    {
        var str = "DoLogAPI - " + msg + " ";
        Singleton<EditLog>.Inst.Log(str);
    }
    
    public void CallAPI(LogRequestData requestData)
    {
        var url = Singleton<StaticData>.Inst.HttpsProtocol + Singleton<StaticData>.Inst.Domain + "/api/clientlog";
        // A null socket token becomes an empty string, so the query still reads
        // token=&check=false.
        var token = Singleton<CacheData>.Inst.WebSocketToken ?? "";

        string jsonData;
        try
        {
            // The millisecond timestamp is appended straight after the log text with no separator.
            // A null requestData also throws here and is caught below.
            jsonData = Singleton<Gzip>.Inst.GZipCompressString(requestData.Log.ToString() + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"));
        }
        catch (Exception e)
        {
            Log("Compress fail :" + e.Message);
            // Compression failures are reported as Rejected; when requestData itself is null, the
            // Seq reported is 0.
            Singleton<WriteLog>.Inst.OnUploadFinished(requestData?.Seq ?? 0, LogUploadResult.Rejected);
            return;
        }
        
        // Seq is copied to a local so the background lambda never reads requestData later.
        int seq = requestData.Seq;
        Task.Run(() =>
        {
            var callResult = SendPostRequest(url, token, jsonData);
            Log("SendCall :" + callResult);

            var result = ParseResponse(callResult);

            // WriteLog is reached only through this main-thread queue, never from the worker
            // thread.
            Loom.QueueOnMainThread(_ =>
            {
                Singleton<WriteLog>.Inst.OnUploadFinished(seq, result);
            }, null);
        });
    }

    private static LogUploadResult ParseResponse(string response)
    {
        // 網路錯誤：SendPostRequest catch 時回傳 "Error: ..." → 視為可重試
        if (string.IsNullOrEmpty(response) || response.StartsWith("Error"))
        {
            return LogUploadResult.NetworkError;
        }
        // Success needs a JSON key "e" equal to 0 followed by a comma or a closing brace.
        // {"e":0,"m":"ok"} passes, while {"e":10} and a body with no "e" are Rejected.
        if (!Regex.IsMatch(response, @"""e""\s*:\s*0\s*[,}]"))
        {
            return LogUploadResult.Rejected;
        }
        return LogUploadResult.Success;
    }
    
    public string SendPostRequest(string url, string token, string jsonData)
    {
        try
        {
            // The token goes into the query string as it is, alongside check=false; the 15000 ms
            // timeout is 15 seconds.
            var webRequest = (HttpWebRequest)WebRequest.Create(url + "?token=" + token + "&check=false");
            webRequest.Method = "POST";
            webRequest.Timeout = 15000;
            webRequest.ContentType = "application/json";

            var postData = Encoding.UTF8.GetBytes(jsonData);
            // The length is the UTF-8 byte count, which differs from the string length for
            // non-ASCII text.
            webRequest.ContentLength = postData.Length;
            
            using (var requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(postData, 0, postData.Length);
            }

            using (var response = (HttpWebResponse)webRequest.GetResponse())
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        catch (Exception e)
        {
            // Any failure becomes an "Error: " string, including a non-success HTTP status that
            // GetResponse raises as WebException; ParseResponse maps that string to NetworkError.
            return "Error: "+e.Message;
        }
    }
    
    public void OnEventTrigger(LogEvent events)
    {
        if (events.Type == LogEventType.DoLogAPI)
        {
            CallAPI(events.LogRequestData);
        }
    }

    /// <summary>
    /// The base call invokes OnAPIComplete and clears isSending before Response is stored; then
    /// LogResponseEvent fires and the token source is replaced.
    /// </summary>
    protected override void OnComplete(LogResponseData data)
    {
        base.OnComplete(data);
        Response = data;
        LogResponseEvent.Trigger(LogResponseEventType.OnLogComplete, data);
        Reset();
    }

    protected override void OnFailure()
    {
        base.OnFailure();
        LogResponseEvent.Trigger(LogResponseEventType.OnLogFailed);
        Reset();
    }
    
}
