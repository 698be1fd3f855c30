/*
 * Stand-in for UnityEngine.Networking.UnityWebRequest (UnityWebRequestModule) and AsyncOperation:
 * a real HTTP request through HttpClient, run in the background; a coroutine that yields the
 * operation from SendWebRequest waits until it is done.
 *
 * Host/test hook: UnityWebRequest.HostOverrides maps a host name to "host:port" on this machine
 * (also read from the environment variable UNITY_WEBREQUEST_HOSTS, "name=host:port;name2=host:port").
 * A request to an overridden host goes to http://host:port/<same path and query>.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool isDone_;

        public bool isDone => isDone_;
        /// <summary>
        /// Progress is only ever 0 or 1 here. Unity reports fractional progress while a transfer
        /// runs.
        /// </summary>
        public float progress => isDone_ ? 1f : 0f;
        internal void MarkDone() { isDone_ = true; }
        internal override bool Waiting => !isDone_;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        /// <summary>
        /// Disposing does nothing in this stub. Unity's handler frees its native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private CancellationTokenSource cancel;
        private UnityWebRequestAsyncOperation operation;
        private volatile bool aborted;

        /// <summary>Host name → "host:port"; checked before UNITY_WEBREQUEST_HOSTS.</summary>
        public static readonly Dictionary<string, string> HostOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => operation != null && operation.isDone;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var target = Resolve(url);
            Task.Run(() => Run(target, cancel.Token));
            return operation;
        }

        private async Task Run(string target, CancellationToken token)
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), target);
                using var response = await client.SendAsync(message, token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                if (downloadHandler != null) downloadHandler.data = body;
                if (response.IsSuccessStatusCode) result = Result.Success;
                else
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.InnerException?.Message ?? ex.Message;
            }
            operation.MarkDone();
        }

        public void Abort() { aborted = true; cancel?.Cancel(); }

        public void Dispose()
        {
            // This only aborts a request still in flight. Unity by default also disposes the
            // request's download handler.
            if (operation != null && !operation.isDone) Abort();
        }

        // Sends a request for an overridden host to http://host:port with the same path and query.
        private static string Resolve(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
            string target = null;
            lock (HostOverrides) HostOverrides.TryGetValue(uri.Host, out target);
            if (target == null)
            {
                // If several entries name the same host, the last one wins: with
                // "api=a:1;api=b:2", host api goes to b:2.
                foreach (var entry in (Environment.GetEnvironmentVariable("UNITY_WEBREQUEST_HOSTS") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    int equals = entry.IndexOf('=');
                    if (equals > 0 && string.Equals(entry.Substring(0, equals).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                        target = entry.Substring(equals + 1).Trim();
                }
            }
            return target == null ? url : "http://" + target + uri.PathAndQuery;
        }
    }
}
