// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking): hands the request on to HttpClient
// without blocking the frame.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data_;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            data_ = data;
        }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private static readonly HttpClient client_ = new HttpClient();
        private readonly string url_;
        private readonly string method_;
        private readonly Dictionary<string, string> headers_ = new Dictionary<string, string>();

        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            url_ = url;
            method_ = method;
        }

        public void SetRequestHeader(string name, string value)
        {
            headers_[name] = value;
        }

        /// <summary>
        /// 送信を始める; 終われば isDone が true になる
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            var operation = new AsyncOperation();
            Task.Run(async () =>
            {
                await send();
                operation.isDone = true;
            });
            return operation;
        }

        private async Task send()
        {
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method_), url_);
                if (uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.data_);
                foreach (var header in headers_)
                {
                    // Content headers such as Content-Type go with the body.
                    if (request.Headers.TryAddWithoutValidation(header.Key, header.Value) == false)
                    {
                        request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using var response = await client_.SendAsync(request);
                if (downloadHandler != null) downloadHandler.text = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    result = Result.Success;
                }
                else
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, which releases the request's native
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
