// Stand-in for UnityEngine.Networking (not Unity): real HTTP through HttpClient. The environment variable
// STANDIN_OUTSIDE_URL, when set, sends every request whose host is not loopback to that address (path and query kept).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// This stub has no members, unlike Unity, whose operation exposes the webRequest it belongs
    /// to.
    /// </summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string _url;
        private readonly string _method;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private long _total = -1;
        private long _received;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds; 0 for none.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; }

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _received);

        public float downloadProgress => _total > 0 ? Math.Min(1f, (float)downloadedBytes / _total) : 0f;

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0)
            {
                _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }

            _ = Task.Run(() => RunAsync(operation));
            return operation;
        }

        public void Dispose() => _cancel.Cancel();

        private static string Redirect(string url)
        {
            var outside = Environment.GetEnvironmentVariable("STANDIN_OUTSIDE_URL");
            var uri = new Uri(url);
            return string.IsNullOrEmpty(outside) || uri.IsLoopback ? url : outside.TrimEnd('/') + uri.PathAndQuery;
        }

        private async Task RunAsync(UnityWebRequestAsyncOperation operation)
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(_method), Redirect(_url));
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType ?? "application/octet-stream");
                }

                foreach (var header in _headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, _cancel.Token);
                responseCode = (long)response.StatusCode;
                _total = response.Content.Headers.ContentLength ?? -1;
                using var body = await response.Content.ReadAsStreamAsync(_cancel.Token);
                downloadHandler?.Begin();
                var buffer = new byte[16384];
                int read;
                while ((read = await body.ReadAsync(buffer, _cancel.Token)) > 0)
                {
                    downloadHandler?.Receive(buffer, read);
                    Interlocked.Add(ref _received, read);
                }

                result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
                error = responseCode >= 400 ? "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase : null;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host (" + e.Message + ")";
            }
            finally
            {
                downloadHandler?.End();
                operation.isDone = true;
            }
        }
    }

    public abstract class UploadHandler
    {
        /// <summary>
        /// Here the request body is an internal field, unlike Unity, where UploadHandler.data is a
        /// public read-only property.
        /// </summary>
        internal byte[] data;

        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public abstract class DownloadHandler
    {
        public string text => GetText();

        protected virtual string GetText() => null;

        internal virtual void Begin()
        {
        }

        internal abstract void Receive(byte[] buffer, int count);

        internal virtual void End()
        {
        }
    }

    /// <summary>Keeps the body in memory; text shows what has arrived so far while the response still streams.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream _data = new MemoryStream();

        protected override string GetText()
        {
            lock (_data)
            {
                return Encoding.UTF8.GetString(_data.GetBuffer(), 0, (int)_data.Length);
            }
        }

        internal override void Receive(byte[] buffer, int count)
        {
            lock (_data)
            {
                _data.Write(buffer, 0, count);
            }
        }
    }

    /// <summary>Writes the body to a file, or appends to it (for resumed downloads).</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;
        private readonly bool _append;
        private FileStream _file;

        public DownloadHandlerFile(string path, bool append = false)
        {
            _path = path;
            _append = append;
        }

        internal override void Begin() => _file = new FileStream(_path, _append ? FileMode.Append : FileMode.Create);

        internal override void Receive(byte[] buffer, int count) => _file.Write(buffer, 0, count);

        internal override void End() => _file?.Dispose();
    }
}
