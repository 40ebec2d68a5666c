using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// gzip plus Base64, the encoding of remarks, logs and the server's spec tables. The Url
    /// variants read URL-safe Base64 ('-' and '_', padding optional).
    /// </summary>
    public class Gzip : Singleton<Gzip>
    {
        public string GZipCompressString(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }

        public string DecompressString(string base64)
        {
            if (string.IsNullOrEmpty(base64))
                return string.Empty;
            return Unzip(Convert.FromBase64String(base64));
        }

        public string DecompressUrlString(string urlBase64)
        {
            if (string.IsNullOrEmpty(urlBase64))
                return string.Empty;
            var base64 = urlBase64.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return Unzip(Convert.FromBase64String(base64));
        }

        public UniTask<string> DecompressUrlStringAsync(string urlBase64)
        {
            return UniTask.RunOnThreadPool(() => DecompressUrlString(urlBase64));
        }

        /// <summary>
        /// Decompresses and runs process on the thread pool; returns on the main thread.
        /// </summary>
        public async UniTask DecompressAndProcessOnThreadPoolAsync(string base64, Action<string> process, CancellationToken cancellationToken)
        {
            await UniTask.RunOnThreadPool(() => process(DecompressString(base64)), true, cancellationToken);
        }

        /// <summary>
        /// Decompresses on the thread pool, then runs process on the main thread.
        /// </summary>
        public async UniTask DecompressAndProcessStreamAsync(string base64, Action<string> process, CancellationToken cancellationToken)
        {
            var text = await UniTask.RunOnThreadPool(() => DecompressString(base64), true, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            process(text);
        }

        private static string Unzip(byte[] bytes)
        {
            using var input = new MemoryStream(bytes);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
