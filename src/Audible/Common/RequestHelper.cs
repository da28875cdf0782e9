using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.System.Profile;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;

namespace Audible.Common
{
    /// <summary>
    /// wrapper around WinRT's HttpClient with boiler plate code to send HTTP requests to the server and process results
    /// </summary>
    public static class RequestHelper
    {
        public class HttpRequestParameters
        {
            public string Url { get; set; }
            public HttpMethod Method { get; set; }
            public string Content { get; set; }
            public string Name { get; set; }
            public bool Authenticated { get; set; }
            public string MediaType { get; set; }
            public string MultipartContentBoundary { get; set; }
            public bool GZip { get; set; }
            /// <summary>
            /// A listed code mapped to true counts as success. One mapped to false makes the call
            /// return null at once unless it is 500, which is retried.
            /// </summary>
            public Dictionary<HttpStatusCode, bool> ExtraSuccessCodes { get; set; }
        }

        /// <summary>
        /// The colons are quoted so the culture's time separator is not used; 'T' and 'Z' come out
        /// as literal characters.
        /// </summary>
        public const string ApiZuluDateFormat = @"yyyy-MM-ddTHH':'mm':'ssZ";

        private const int DEFAULT_RETRY_COUNT = 3;
        private static readonly TimeSpan DEFAULT_RETRY_DELAY = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Sends an HTTP request to the server (the request is retried when no response is received or the server returns 500)
        /// </summary>
        /// <param name="parameters">http request parameters</param>
        /// <returns>HTTP response message or null if request completely failed</returns>
        public static Task<HttpResponseMessage> SendRequestWithRetry(HttpRequestParameters parameters)
        {
            return SendRequestWithRetry(parameters, DEFAULT_RETRY_COUNT, DEFAULT_RETRY_DELAY);
        }
        /// <summary>
        /// sends an HTTP request to the server (the request is retried when no response is received or the server returns 500)
        /// </summary>
        /// <param name="parameters">http request parameters</param>
        /// <param name="retryCount">number of times this code should try to send the request</param>
        /// <param name="retryDelay">timespan indicating how long to wait between retries</param>
        /// <returns>HTTP response message or null if request completely failed</returns>
        public static async Task<HttpResponseMessage> SendRequestWithRetry(HttpRequestParameters parameters, int retryCount, TimeSpan retryDelay)
        {
            // An empty or malformed URL returns null without sending anything.
            if(String.IsNullOrEmpty(parameters.Url))
            {
                return null;
            }
            
            using var client = new HttpClient();
            SetUserAgentHeader(client);

            Uri url;
            try
            {
                url = new Uri(parameters.Url);
            }
            catch(Exception)
            {
                return null;
            }
            // Only a missing response or a 500 leads to another attempt. Every other failure
            // returns null at once. A retryCount of 0 or less sends nothing and returns null.
            for(int i=0;i<retryCount;i++)
            {
                var timer = Stopwatch.StartNew();
                var properties = new Dictionary<string, string>();
                var metrics = new Dictionary<string, double>();
                properties.Add("Retry", Convert.ToString(i));
                var results = await SendRequest(client, parameters.Method, url, parameters.Authenticated, parameters.Content, parameters.MultipartContentBoundary, parameters.GZip, parameters.MediaType);
                if(parameters.Content != null)
                {
                    metrics.Add("BytesSent", Encoding.UTF8.GetByteCount(parameters.Content));
                }
                bool extraSuccessCode = (results != null && parameters.ExtraSuccessCodes != null) && parameters.ExtraSuccessCodes.ContainsKey(results.StatusCode);
                if(results != null && !extraSuccessCode)
                {
                    var bErrorCode = results.StatusCode == HttpStatusCode.InternalServerError || results.StatusCode == HttpStatusCode.ServiceUnavailable || results.StatusCode == HttpStatusCode.BadGateway || results.StatusCode == HttpStatusCode.BadRequest || results.StatusCode == HttpStatusCode.GatewayTimeout;

                    if (bErrorCode)
                    {

                        foreach (var header in results.Headers.Where(header => header.Value != null))
                        {
                            properties.Add(header.Key, header.Value);
                        }
                    }
                }
                timer.Stop();
                if(results != null)
                {
                    // Success is either a 2xx status or an extra code mapped to true.
                    if(results.IsSuccessStatusCode || (extraSuccessCode && parameters.ExtraSuccessCodes[results.StatusCode]))
                    {
                        return results;
                    }
                    else if(results.StatusCode != HttpStatusCode.InternalServerError)
                        return null;
                }
                // The delay also runs after the last failed attempt, before null is returned.
                await Task.Delay(retryDelay);
            }

            return null;
        }

        private static async Task<HttpResponseMessage> SendRequest(HttpClient client, HttpMethod method, Uri url, bool authenticate, string content = null, string multiPartBoundary = null, bool gzip = false, string mediaType = null)
        {
            try
            {
                // SendRequest reports every failure, including network exceptions, as null, which
                // the retry loop treats as "no response". Debug.Fail only has an effect in debug
                // builds.
                if (String.IsNullOrEmpty(url?.ToString()))
                {
                    System.Diagnostics.Debug.Fail("URL should not be blank");
                    return null;
                }

                // The encodings are added to the shared client's default headers, so they apply to
                // every later request sent on this client.
                if (gzip)
                {
                    client.DefaultRequestHeaders.AcceptEncoding.Add(new HttpContentCodingWithQualityHeaderValue("gzip"));
                    client.DefaultRequestHeaders.AcceptEncoding.Add(new HttpContentCodingWithQualityHeaderValue("deflate"));
                }

                // The body is sent as a string of the given media type, text/plain when none is
                // given, with the multipart boundary as a parameter of that type.
                var request = new HttpRequestMessage(method, url);
                if (content != null)
                {
                    request.Content = new HttpStringContent(content, Windows.Storage.Streams.UnicodeEncoding.Utf8, mediaType ?? "text/plain");
                    if (multiPartBoundary != null)
                    {
                        request.Content.Headers.ContentType.Parameters.Add(new HttpNameValueHeaderValue("boundary", multiPartBoundary));
                    }
                }

                return await client.SendRequestAsync(request);
            }
            catch (Exception)
            {
                System.Diagnostics.Debug.Fail("Generic Exception");
                return null;
            }
        }

        /// <summary>
        /// generates the user agent header string value in the format ( Vendorco, {Device Family}, {Package Version} )
        /// </summary>
        public static string UserAgentHeader
        {
            get
            {
                PackageVersion v = Package.Current.Id.Version;
                string device = Uri.EscapeDataString(AnalyticsInfo.VersionInfo.DeviceFamily);
                string version = Uri.EscapeDataString(String.Format("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision));

                return "(Vendorco, " + device + ", " + version + ")";
            }
        }

        /// <summary>
        /// Sets the user agent header value on the specified HttpClient; exceptions are ignored
        /// </summary>
        /// <param name="client">The HttpClient the user agent string is meant for</param>
        public static void SetUserAgentHeader(HttpClient client)
        {
            try
            {
                var header = UserAgentHeader;
                client.DefaultRequestHeaders.UserAgent.ParseAdd(header);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// converts an HTTP response message to a byte array
        /// </summary>
        /// <param name="results">http response message</param>
        /// <returns>byte[] payload or null if response is null or content is empty</returns>
        public static async Task<byte[]> ReadByteResponse(HttpResponseMessage results)
        {
            try
            {
                // Only the first Content-Encoding value is checked, and it matches
                // case-insensitively on "gzip". Any other encoding is returned as raw bytes.
                if (results?.Content?.Headers?.ContentEncoding?.Count > 0 && results.Content.Headers.ContentEncoding.FirstOrDefault().ContentCoding.ToLower().Contains("gzip"))
                {
                    using (var readStream = (await results.Content.ReadAsBufferAsync()).AsStream())
                    using (var unzippedStream = new System.IO.Compression.GZipStream(readStream, System.IO.Compression.CompressionMode.Decompress))
                    using (var s_result = new System.IO.MemoryStream())
                    {
                        unzippedStream.CopyTo(s_result);
                        return s_result.ToArray();
                    }
                }
                if (results?.Content == null)
                {
                    return null;
                }
                // Any exception while reading or decompressing ends in null, the same as a missing
                // response.
                return (await results.Content.ReadAsBufferAsync())?.ToArray();
            }
            catch (Exception)
            {

            }

            return null;
        }
    }
}
