// Stand-in for Godot 3's HTTPRequest node: Request makes a real HTTP request and request_completed
// is emitted on the main loop, in the next frame.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Godot
{
    public class HTTPClient : Reference
    {
        public enum Method { Get, Head, Post, Put, Delete, Options, Trace, Connect, Patch }
    }

    public class HTTPRequest : Node
    {
        public enum Result
        {
            Success, ChunkedBodySizeMismatch, CantConnect, CantResolve, ConnectionError, SslHandshakeError,
            NoResponse, BodySizeLimitExceeded, RequestFailed, DownloadFileCantOpen, DownloadFileWriteError,
            RedirectLimitReached, Timeout
        }

        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly ConcurrentQueue<object[]> done = new ConcurrentQueue<object[]>();
        private Task running;

        public bool Busy => running != null && !running.IsCompleted || !done.IsEmpty;

        public Error Request(string url, string[] customHeaders = null, bool sslValidateDomain = true,
            HTTPClient.Method method = HTTPClient.Method.Get, string requestData = "")
        {
            // A request made while another is pending gives Error.Failed here; Godot's HTTPRequest
            // gives Error.Busy.
            if (Busy) return Error.Failed;
            var message = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), url);
            string contentType = "application/x-www-form-urlencoded";
            foreach (var h in customHeaders ?? new string[0])
            {
                int colon = h.IndexOf(':');
                if (colon < 0) continue;
                string key = h.Substring(0, colon).Trim(), value = h.Substring(colon + 1).Trim();
                if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
                else message.Headers.TryAddWithoutValidation(key, value);
            }
            if (method != HTTPClient.Method.Get && method != HTTPClient.Method.Head)
                message.Content = new StringContent(requestData ?? "", System.Text.Encoding.UTF8, contentType);
            running = Task.Run(async () =>
            {
                try
                {
                    var response = await client.SendAsync(message);
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    string[] headers = response.Headers.Concat(response.Content.Headers)
                        .Select(kv => kv.Key + ": " + string.Join(", ", kv.Value)).ToArray();
                    done.Enqueue(new object[] { (int)Result.Success, (int)response.StatusCode, headers, body });
                }
                catch (TaskCanceledException)
                {
                    done.Enqueue(new object[] { (int)Result.Timeout, 0, new string[0], new byte[0] });
                }
                catch (Exception)
                {
                    // Every failure other than a timeout is reported as CantConnect here, whereas
                    // Godot separates causes such as CantResolve or SslHandshakeError;
                    // sslValidateDomain is ignored.
                    done.Enqueue(new object[] { (int)Result.CantConnect, 0, new string[0], new byte[0] });
                }
            });
            return Error.Ok;
        }

        /// <summary>
        /// Frames run as fast as they can here, so the next frame waits for the answer (at most the
        /// client's timeout) and then emits it, as a frame of the real game would once it came.
        /// </summary>
        internal override void InternalProcess(float delta)
        {
            running?.Wait(TimeSpan.FromSeconds(11));
            while (done.TryDequeue(out var args)) EmitSignal("request_completed", args);
        }
    }
}
