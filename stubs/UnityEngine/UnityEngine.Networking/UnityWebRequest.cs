// Stand-in of Unity's UnityWebRequest over HttpClient: the request runs on the thread pool and its outcome
// (result, responseCode, error, body, headers) is applied on the main thread, where the operation completes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";

        // No proxy: the game's servers are on 127.0.0.1.
        static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        CancellationTokenSource m_Cts;
        UnityWebRequestAsyncOperation m_Operation;
        bool m_Sent;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { url = uri.AbsoluteUri; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.AbsoluteUri; }
        public string method { get; set; } = kHttpVerbGET;
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        /// <summary>
        /// This stub offers no redirectLimit or other request settings that Unity's class has;
        /// redirects follow HttpClient's own default.
        /// </summary>
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }

        // ---- factories ----

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" });
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));

        /// <summary>
        /// This stub sends postData unchanged as UTF-8; Unity's Post(string, string) escapes the
        /// data first, as URL-encoded form data.
        /// </summary>
        public static UnityWebRequest Post(string uri, string postData) =>
            Post(uri, postData, "application/x-www-form-urlencoded");

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(formData.data) { contentType = formData.headers["Content-Type"] });
            return r;
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");

        // ---- headers ----

        public void SetRequestHeader(string name, string value)
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            m_RequestHeaders[name] = value;
        }

        public string GetResponseHeader(string name) =>
            m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;

        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders;

        // ---- sending ----

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent");
            m_Sent = true;
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cts = new CancellationTokenSource();
            if (timeout > 0) m_Cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            _ = Task.Run(() => SendAsync(m_Cts.Token));
            return m_Operation;
        }

        public void Abort()
        {
            if (isDone || m_Cts == null) return;
            m_Cts.Cancel();
            Finish(Result.ConnectionError, 0, "Request aborted", null, null);
        }

        async Task SendAsync(CancellationToken ct)
        {
            HttpClient client = s_Client;
            HttpClientHandler handler = null;
            try
            {
                if (certificateHandler != null)
                {
                    CertificateHandler ch = certificateHandler;
                    // In this stub a certificate that passes the system's checks is accepted
                    // without asking the handler; in Unity a set CertificateHandler makes the
                    // decision for every certificate.
                    handler = new HttpClientHandler
                    {
                        UseProxy = false,
                        ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
                            errors == SslPolicyErrors.None || cert != null && ch.Validate(cert.GetRawCertData())
                    };
                    client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                }
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.data != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType))
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (KeyValuePair<string, string> h in m_RequestHeaders)
                {
                    if (IsContentHeader(h.Key))
                    {
                        request.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        request.Content.Headers.Remove(h.Key);
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using HttpResponseMessage response = await client.SendAsync(request, ct).ConfigureAwait(false);
                // This stub hands the whole body to the DownloadHandler at once when the request
                // ends; Unity can pass data to it while the download runs.
                byte[] body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers.Concat(response.Content.Headers))
                    headers[h.Key] = string.Join(", ", h.Value);
                int code = (int)response.StatusCode;
                bool ok = code < 400;
                string err = ok ? null : $"HTTP/1.1 {code} {response.ReasonPhrase}";
                Engine.Post(() => Finish(ok ? Result.Success : Result.ProtocolError, code, err, body, headers));
            }
            catch (OperationCanceledException)
            {
                Engine.Post(() => Finish(Result.ConnectionError, 0, "Request timeout", null, null));
            }
            catch (Exception e)
            {
                Exception inner = e;
                while (inner.InnerException != null) inner = inner.InnerException;
                string message = e is HttpRequestException && inner is System.Security.Authentication.AuthenticationException
                    ? "Unable to complete SSL connection" : "Cannot connect to destination host";
                Engine.Post(() => Finish(Result.ConnectionError, 0, message + " (" + inner.Message + ")", null, null));
            }
            finally
            {
                if (handler != null) client.Dispose();
            }
        }

        static bool IsContentHeader(string name) =>
            name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase) || name.Equals("Content-Language", StringComparison.OrdinalIgnoreCase);

        void Finish(Result r, long code, string err, byte[] body, Dictionary<string, string> headers)
        {
            if (isDone) return;
            result = r;
            responseCode = code;
            error = err;
            m_ResponseHeaders = headers;
            if (body != null) downloadHandler?.ReceiveAll(body);
            isDone = true;
            m_Operation?.Complete();
        }

        public void Dispose()
        {
            if (!isDone) m_Cts?.Cancel();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }
    }
}
