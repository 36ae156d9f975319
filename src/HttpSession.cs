using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BIMUnity
{
    /// <summary>
    /// JSON POSTs over one shared HttpClient. A non-success status fails with an
    /// HttpRequestException that carries the status code and the body.
    /// </summary>
    public static class HttpSession
    {
        private static readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// The callback runs on a worker thread with either an exception or the response stream,
        /// which it must dispose. The callback may be null.
        /// </summary>
        public static void asyncPOSTJSON(string url, string json, Dictionary<HttpRequestHeader, object> headers, Action<Exception, Stream> responseAction)
        {
            post(url, json, headers).ContinueWith(delegate (Task<Stream> task)
            {
                Stream stream = null;
                Exception exception = null;
                try { stream = task.GetAwaiter().GetResult(); }
                catch (Exception e) { exception = e; }

                if (responseAction != null) { responseAction(exception, stream); }
                else if (stream != null) { stream.Dispose(); }
            });
        }

        /// <summary>
        /// Blocks until the response arrives and hands its stream to streamHandle. With no handler,
        /// T must be string and the body text is returned.
        /// </summary>
        public static T syncPOSTJSON<T>(string url, string json, Dictionary<HttpRequestHeader, object> headers, Func<Stream, T> streamHandle)
        {
            using (Stream stream = post(url, json, headers).GetAwaiter().GetResult())
            {
                if (streamHandle != null) { return streamHandle(stream); }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return (T)(object)reader.ReadToEnd();
                }
            }
        }

        private static async Task<Stream> post(string url, string json, Dictionary<HttpRequestHeader, object> headers)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json");
                if (headers != null)
                {
                    // WebHeaderCollection turns each HttpRequestHeader into its wire name.
                    WebHeaderCollection named = new WebHeaderCollection();
                    foreach (KeyValuePair<HttpRequestHeader, object> pair in headers)
                    {
                        named.Set(pair.Key, Convert.ToString(pair.Value));
                    }
                    foreach (string name in named.AllKeys)
                    {
                        // Content headers (Content-Type among them) belong to the content.
                        if (!request.Headers.TryAddWithoutValidation(name, named[name]))
                        {
                            request.Content.Headers.Remove(name);
                            request.Content.Headers.TryAddWithoutValidation(name, named[name]);
                        }
                    }
                }

                HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    response.Dispose();
                    throw new HttpRequestException(string.Format("HttpSession: {0} {1} from {2}\n{3}",
                        (int)response.StatusCode, response.ReasonPhrase, url, body), null, response.StatusCode);
                }
                return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            }
        }
    }
}
