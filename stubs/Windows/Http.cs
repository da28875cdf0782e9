// Stand-in for the Windows Runtime HTTP client (Windows.Web.Http), handing on to
// System.Net.Http with no automatic decompression.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web.Http.Headers;
using Net = System.Net.Http;

namespace Windows.Web.Http
{
    /// <summary>
    /// Only five codes are named here. Any other status casts to an unnamed value, while the real
    /// enum names every common HTTP status.
    /// </summary>
    public enum HttpStatusCode
    {
        BadRequest = 400,
        InternalServerError = 500,
        BadGateway = 502,
        ServiceUnavailable = 503,
        GatewayTimeout = 504
    }

    public sealed class HttpMethod
    {
        private HttpMethod(string method)
        {
            Method = method;
        }

        /// <summary>
        /// Only GET and POST exist here. The real class also offers Delete, Put, Patch, Head and
        /// Options.
        /// </summary>
        public static HttpMethod Get { get; } = new HttpMethod("GET");

        public static HttpMethod Post { get; } = new HttpMethod("POST");

        public string Method { get; private set; }
    }

    public sealed class HttpClient : IDisposable
    {
        private readonly Net.HttpClient client = new Net.HttpClient(new Net.HttpClientHandler { AutomaticDecompression = DecompressionMethods.None });

        public HttpClient()
        {
            DefaultRequestHeaders = new HttpRequestHeaderCollection(client.DefaultRequestHeaders);
        }

        public HttpRequestHeaderCollection DefaultRequestHeaders { get; private set; }

        public async Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request)
        {
            var message = new Net.HttpRequestMessage(new Net.HttpMethod(request.Method.Method), request.RequestUri) { Content = request.Content?.Content };
            using (Net.HttpResponseMessage response = await client.SendAsync(message))
            {
                return new HttpResponseMessage(response, await response.Content.ReadAsByteArrayAsync());
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    public sealed class HttpRequestMessage
    {
        public HttpRequestMessage(HttpMethod method, Uri requestUri)
        {
            Method = method;
            RequestUri = requestUri;
        }

        public HttpMethod Method { get; private set; }

        public Uri RequestUri { get; private set; }

        public HttpStringContent Content { get; set; }
    }

    public sealed class HttpStringContent
    {
        /// <summary>
        /// UTF-8, the one encoding the stand-in holds.
        /// </summary>
        public HttpStringContent(string content, UnicodeEncoding encoding, string mediaType)
        {
            Content = new Net.StringContent(content, global::System.Text.Encoding.UTF8, mediaType);
            Headers = new HttpContentHeaderCollection(Content.Headers);
        }

        internal Net.StringContent Content { get; private set; }

        public HttpContentHeaderCollection Headers { get; private set; }
    }

    public sealed class HttpResponseMessage
    {
        internal HttpResponseMessage(Net.HttpResponseMessage response, byte[] body)
        {
            StatusCode = (HttpStatusCode)(int)response.StatusCode;
            IsSuccessStatusCode = response.IsSuccessStatusCode;
            // This is a plain dictionary, with repeated values joined by a comma and a space. The
            // real property is an HttpResponseHeaderCollection with typed accessors.
            Headers = response.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
            Content = new HttpBufferContent(body, new HttpContentHeaderCollection(response.Content.Headers));
        }

        public HttpStatusCode StatusCode { get; private set; }

        public bool IsSuccessStatusCode { get; private set; }

        public IReadOnlyDictionary<string, string> Headers { get; private set; }

        public HttpBufferContent Content { get; private set; }
    }

    public sealed class HttpBufferContent
    {
        private readonly byte[] body;

        internal HttpBufferContent(byte[] body, HttpContentHeaderCollection headers)
        {
            this.body = body;
            Headers = headers;
        }

        public HttpContentHeaderCollection Headers { get; private set; }

        public Task<IBuffer> ReadAsBufferAsync()
        {
            return Task.FromResult<IBuffer>(new Windows.Storage.Streams.Buffer(body));
        }
    }
}

namespace Windows.Web.Http.Headers
{
    public sealed class HttpRequestHeaderCollection
    {
        internal HttpRequestHeaderCollection(Net.Headers.HttpRequestHeaders headers)
        {
            AcceptEncoding = new HttpContentCodingWithQualityHeaderValueCollection(headers.AcceptEncoding);
            UserAgent = new HttpProductInfoHeaderValueCollection(headers.UserAgent);
        }

        public HttpContentCodingWithQualityHeaderValueCollection AcceptEncoding { get; private set; }

        public HttpProductInfoHeaderValueCollection UserAgent { get; private set; }
    }

    public sealed class HttpProductInfoHeaderValueCollection
    {
        private readonly Net.Headers.HttpHeaderValueCollection<Net.Headers.ProductInfoHeaderValue> values;

        internal HttpProductInfoHeaderValueCollection(Net.Headers.HttpHeaderValueCollection<Net.Headers.ProductInfoHeaderValue> values)
        {
            this.values = values;
        }

        public void ParseAdd(string input)
        {
            values.ParseAdd(input);
        }
    }

    public sealed class HttpContentCodingWithQualityHeaderValueCollection
    {
        private readonly Net.Headers.HttpHeaderValueCollection<Net.Headers.StringWithQualityHeaderValue> values;

        internal HttpContentCodingWithQualityHeaderValueCollection(Net.Headers.HttpHeaderValueCollection<Net.Headers.StringWithQualityHeaderValue> values)
        {
            this.values = values;
        }

        public void Add(HttpContentCodingWithQualityHeaderValue item)
        {
            values.Add(new Net.Headers.StringWithQualityHeaderValue(item.ContentCoding));
        }
    }

    public sealed class HttpContentCodingWithQualityHeaderValue
    {
        public HttpContentCodingWithQualityHeaderValue(string contentCoding)
        {
            ContentCoding = contentCoding;
        }

        public string ContentCoding { get; private set; }
    }

    public sealed class HttpContentHeaderCollection
    {
        internal HttpContentHeaderCollection(Net.Headers.HttpContentHeaders headers)
        {
            ContentEncoding = headers.ContentEncoding.Select(c => new HttpContentCodingHeaderValue(c)).ToList();
            ContentType = new HttpMediaTypeHeaderValue(headers.ContentType);
        }

        public IReadOnlyList<HttpContentCodingHeaderValue> ContentEncoding { get; private set; }

        public HttpMediaTypeHeaderValue ContentType { get; private set; }
    }

    public sealed class HttpMediaTypeHeaderValue
    {
        internal HttpMediaTypeHeaderValue(Net.Headers.MediaTypeHeaderValue value)
        {
            Parameters = new HttpNameValueHeaderValueCollection(value);
        }

        public HttpNameValueHeaderValueCollection Parameters { get; private set; }
    }

    public sealed class HttpNameValueHeaderValueCollection
    {
        private readonly Net.Headers.MediaTypeHeaderValue value;

        internal HttpNameValueHeaderValueCollection(Net.Headers.MediaTypeHeaderValue value)
        {
            this.value = value;
        }

        public void Add(HttpNameValueHeaderValue item)
        {
            value.Parameters.Add(new Net.Headers.NameValueHeaderValue(item.Name, item.Value));
        }
    }

    public sealed class HttpNameValueHeaderValue
    {
        public HttpNameValueHeaderValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }

    public sealed class HttpContentCodingHeaderValue
    {
        internal HttpContentCodingHeaderValue(string contentCoding)
        {
            ContentCoding = contentCoding;
        }

        public string ContentCoding { get; private set; }
    }
}

namespace Windows.Web.Http.Filters
{
    /// <summary>
    /// Empty here, whereas the real interface declares SendRequestAsync and extends IDisposable. No
    /// HttpClient in this stub accepts a filter, unlike the real HttpClient(IHttpFilter)
    /// constructor.
    /// </summary>
    public interface IHttpFilter
    {
    }
}
