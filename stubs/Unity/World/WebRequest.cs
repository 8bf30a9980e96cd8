// Stand-in for the Unity engine: UnityEngine.Networking (UnityWebRequest sending real HTTP through HttpClient, its handlers and async operation).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Done once the request has finished; a coroutine yielding it waits until then.</summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] m_Data;

        /// <summary>
        /// UploadHandler.Dispose does nothing in this stub and the data stays readable afterwards,
        /// unlike Unity, where disposing a handler releases its native buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            m_Data = data ?? new byte[0];
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;

        /// <summary>The received body as UTF-8 text; null before anything arrived.</summary>
        public string text => m_Data != null ? Encoding.UTF8.GetString(m_Data) : null;

        /// <summary>
        /// DownloadHandler.Dispose does nothing in this stub, so text can still be read after
        /// disposal; in Unity, disposing releases the handler's native memory.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>
    /// One HTTP request. SendWebRequest starts it on a task; its outcome is applied on the player
    /// loop's thread at the start of a frame, when the operation becomes done. A non-2xx status
    /// gives ProtocolError with error text like "HTTP/1.1 401 Unauthorized"; no connection or a
    /// timeout gives ConnectionError with responseCode 0.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Operation;
        bool m_Disposed;

        readonly string m_Url;
        readonly string m_Method;

        public UnityWebRequest(string url, string method)
        {
            m_Url = url;
            m_Method = method;
        }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request is given up; 0 waits without limit.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name.", nameof(name));
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its headers cannot be altered.");
            m_Headers.Add(new KeyValuePair<string, string>(name, value ?? string.Empty));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again.");
            m_Operation = new UnityWebRequestAsyncOperation();
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));

            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception exception)
            {
                Outcome failed = new Outcome { Result = Result.ConnectionError, Error = exception.Message };
                PlayerLoop.RunOnMainThread(() => Finish(failed));
                return m_Operation;
            }

            CancellationToken token = m_Cancel.Token;
            Task.Run(async () =>
            {
                Outcome outcome = await Send(message, token).ConfigureAwait(false);
                PlayerLoop.RunOnMainThread(() => Finish(outcome));
            });
            return m_Operation;
        }

        HttpRequestMessage BuildMessage()
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(m_Method) ? kHttpVerbGET : m_Method), new Uri(m_Url, UriKind.Absolute));
            string contentType = null;
            foreach (KeyValuePair<string, string> header in m_Headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = header.Value;
                    continue;
                }
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (uploadHandler != null)
            {
                ByteArrayContent content = new ByteArrayContent(uploadHandler.m_Data ?? new byte[0]);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
                message.Content = content;
            }
            return message;
        }

        struct Outcome
        {
            public Result Result;
            public long ResponseCode;
            public string Error;
            public byte[] Body;
        }

        static async Task<Outcome> Send(HttpRequestMessage message, CancellationToken token)
        {
            Outcome outcome = new Outcome();
            try
            {
                using (message)
                using (HttpResponseMessage response = await s_Client.SendAsync(message, token).ConfigureAwait(false))
                {
                    outcome.ResponseCode = (long)response.StatusCode;
                    outcome.Body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    if (outcome.ResponseCode >= 200 && outcome.ResponseCode < 300)
                    {
                        outcome.Result = Result.Success;
                    }
                    else
                    {
                        outcome.Result = Result.ProtocolError;
                        outcome.Error = "HTTP/" + response.Version.ToString(2) + " " + outcome.ResponseCode + " " + (response.ReasonPhrase ?? string.Empty);
                        outcome.Error = outcome.Error.TrimEnd();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                outcome = new Outcome { Result = Result.ConnectionError, Error = token.IsCancellationRequested ? "Request timeout" : "Request aborted" };
            }
            catch (HttpRequestException exception)
            {
                outcome = new Outcome { Result = Result.ConnectionError, Error = exception.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host" };
            }
            catch (Exception exception)
            {
                outcome = new Outcome { Result = Result.ConnectionError, Error = exception.Message };
            }
            return outcome;
        }

        void Finish(Outcome outcome)
        {
            if (m_Disposed && result != Result.InProgress) return;
            result = outcome.Result;
            responseCode = outcome.ResponseCode;
            error = outcome.Error;
            if (downloadHandler != null && outcome.Body != null) downloadHandler.m_Data = outcome.Body;
            m_Operation.Complete();
        }

        /// <summary>Aborts a request still in flight; a coroutine waiting on it sees it done with an error.</summary>
        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            if (m_Operation != null && !m_Operation.isDone)
            {
                result = Result.ConnectionError;
                error = "Request aborted";
                m_Cancel?.Cancel();
                m_Operation.Complete();
            }
            m_Cancel?.Dispose();
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
