using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JalveRen.Configures;

namespace JalveRen.Utils
{
    /// <summary>
    /// URL building and HTTP calls to the cloud API and to cameras.
    /// Camera calls answer the camera's Basic or Digest challenge with the given user and password
    /// (done here: the framework's Digest support is not usable under Mono); a refused login comes
    /// back as a 401 response, a timeout as TaskCanceledException and a
    /// network failure as HttpRequestException.
    /// </summary>
    public static class HttpRequests
    {
        // Requests that carry a package or firmware file; the camera may answer only after it
        // has written it.
        private static readonly TimeSpan UPLOAD_TIMEOUT = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Mutating URL builder: every call changes this builder and returns it.
        /// Parameter keys and values are escaped; a key added with AppendParameterSingle is sent as given.
        /// </summary>
        public class UrlBuilder
        {
            private readonly string baseUrl;
            private string path = "";
            // separator is null where Build's separator goes
            private readonly List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

            public UrlBuilder(string baseUrl)
            {
                this.baseUrl = baseUrl.TrimEnd('/');
            }

            public UrlBuilder Path(string path)
            {
                this.path = path.StartsWith("/") ? path : "/" + path;
                return this;
            }

            public UrlBuilder AppendParameter(string key, string value)
            {
                parameters.Add(new KeyValuePair<string, string>(null, Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? "")));
                return this;
            }

            /// <summary>Appends a key without value, put after the previous parameter with separator.</summary>
            public UrlBuilder AppendParameterSingle(string key, string separator)
            {
                parameters.Add(new KeyValuePair<string, string>(separator, key));
                return this;
            }

            public UrlBuilder AppendAllParameter(Dictionary<string, string> parameters)
            {
                foreach (var kvp in parameters)
                {
                    AppendParameter(kvp.Key, kvp.Value);
                }
                return this;
            }

            public string Build(string separator = "&")
            {
                var sb = new StringBuilder(baseUrl).Append(path);
                for (int i = 0; i < parameters.Count; i++)
                {
                    sb.Append(i == 0 ? "?" : parameters[i].Key ?? separator).Append(parameters[i].Value);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// URL of the cloud API: the configured base URL, with the access token as first parameter.
        /// </summary>
        public class ApiUrlBuilder : UrlBuilder
        {
            public ApiUrlBuilder() : base(AppConfig.Instance.ApiBaseUrl)
            {
                base.AppendParameter("access_token", AppConfig.Instance.AccessToken);
            }

            public new ApiUrlBuilder Path(string path)
            {
                base.Path(path);
                return this;
            }

            public new ApiUrlBuilder AppendParameter(string key, string value)
            {
                base.AppendParameter(key, value);
                return this;
            }
        }

        public class CameraUrlBuilder : UrlBuilder
        {
            public CameraUrlBuilder(string ipAddress) : base("http://" + ipAddress)
            {
            }
        }

        public static async Task<HttpResponseMessage> GetAsync(string url)
        {
            using (var client = new HttpClient())
            {
                return await client.GetAsync(url);
            }
        }

        public static Task<HttpResponseMessage> GetAsync2(this Uri uri, string user, string password)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), user, password, null);
        }

        public static Task<HttpResponseMessage> PostAsync2(this Uri uri, HttpContent content, string user, string password)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, uri) { Content = content }, user, password, null);
        }

        /// <summary>Posts data with the given Content-Type (sent unchecked) and extra headers.</summary>
        public static Task<HttpResponseMessage> PostAsync2(Uri uri, string contentType, Dictionary<string, string> headers, byte[] data, string user, string password)
        {
            var content = new ByteArrayContent(data);
            content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
            AddHeaders(request, headers);
            return SendAsync(request, user, password, UPLOAD_TIMEOUT);
        }

        public static Task<HttpResponseMessage> PostAsync(Uri uri, HttpContent content, string user, string password)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, uri) { Content = content }, user, password, UPLOAD_TIMEOUT);
        }

        public static async Task<T> ParseJsonResponse<T>(HttpResponseMessage response)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Posts with a Basic Authorization header sent at once; a camera that wants Digest
        /// answers 401.
        /// </summary>
        public static async Task<HttpResponseMessage> PostAsyncForVivoSystemUpgradeBasic(Uri uri, MultipartFormDataContent content, string user, string password)
        {
            using (var client = new HttpClient() { Timeout = UPLOAD_TIMEOUT })
            {
                client.DefaultRequestHeaders.ExpectContinue = false;
                var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
                return await client.SendAsync(request);
            }
        }

        /// <summary>
        /// Posts the firmware file as form field "fimage", answering the camera's Digest challenge.
        /// The file is read into memory so that the body can be sent again after the challenge.
        /// </summary>
        public static Task<HttpResponseMessage> PostAsyncForVivoSystemUpgradeDigest(Uri uri, string filePath, string user, string password)
        {
            var content = new MultipartFormDataContent("----WebKitFormBoundary0JLjTkSxC8hAnISi");
            var fileContent = new ByteArrayContent(File.ReadAllBytes(filePath));
            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"fimage\"",
                FileName = "\"" + filePath.Split('/').Last() + "\""
            };
            content.Add(fileContent);
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, uri) { Content = content }, user, password, UPLOAD_TIMEOUT);
        }

        internal static void AddHeaders(HttpRequestMessage request, Dictionary<string, string> headers)
        {
            foreach (var kvp in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value))
                {
                    request.Content?.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Sends a camera request. When the camera answers 401 and a user is given, the request
        /// is sent once more with a Basic or Digest (MD5, qop auth) Authorization, as the camera
        /// asks; that second response is returned. The body is kept in memory for the resend.
        /// timeout null = HttpClient's default (100 s).
        /// </summary>
        internal static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string user, string password, TimeSpan? timeout)
        {
            // Only copies are sent, so the request (and a file its content reads) is disposed here,
            // as HttpClient does with what it sends.
            using (request)
            using (var client = new HttpClient())
            {
                if (timeout.HasValue)
                {
                    client.Timeout = timeout.Value;
                }
                client.DefaultRequestHeaders.ExpectContinue = false;

                byte[] body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync();
                var response = await client.SendAsync(Copy(request, body, null));
                if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrEmpty(user))
                {
                    return response;
                }
                var challenges = response.Headers.WwwAuthenticate;
                var digest = challenges.FirstOrDefault(x => x.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase));
                AuthenticationHeaderValue authorization;
                if (digest != null)
                {
                    authorization = DigestAuthorization(digest.Parameter, request.Method.Method, request.RequestUri.PathAndQuery, user, password ?? "");
                }
                else if (challenges.Any(x => x.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase)))
                {
                    authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
                }
                else
                {
                    return response;
                }
                response.Dispose();
                return await client.SendAsync(Copy(request, body, authorization));
            }
        }

        private static HttpRequestMessage Copy(HttpRequestMessage request, byte[] body, AuthenticationHeaderValue authorization)
        {
            var copy = new HttpRequestMessage(request.Method, request.RequestUri);
            foreach (var header in request.Headers)
            {
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            copy.Headers.Authorization = authorization;
            if (body != null)
            {
                copy.Content = new ByteArrayContent(body);
                foreach (var header in request.Content.Headers)
                {
                    if (header.Key != "Content-Length")
                    {
                        copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }
            return copy;
        }

        // RFC 2617 digest response to a challenge such as: realm="x", nonce="y", qop="auth"
        private static AuthenticationHeaderValue DigestAuthorization(string challenge, string method, string uri, string user, string password)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(challenge ?? "", @"(\w+)\s*=\s*(?:""([^""]*)""|([^,\s]*))"))
            {
                values[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            }
            values.TryGetValue("realm", out string realm);
            values.TryGetValue("nonce", out string nonce);
            values.TryGetValue("qop", out string qop);
            values.TryGetValue("opaque", out string opaque);

            string ha1 = Md5Hex(user + ":" + realm + ":" + password);
            string ha2 = Md5Hex(method + ":" + uri);
            var sb = new StringBuilder();
            sb.AppendFormat("username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", algorithm=MD5", user, realm, nonce, uri);
            if (qop != null && qop.Split(',').Any(x => x.Trim() == "auth"))
            {
                string cnonce = Guid.NewGuid().ToString("N");
                string nc = "00000001";
                sb.AppendFormat(", qop=auth, nc={0}, cnonce=\"{1}\", response=\"{2}\"", nc, cnonce,
                    Md5Hex(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + ha2));
            }
            else
            {
                sb.AppendFormat(", response=\"{0}\"", Md5Hex(ha1 + ":" + nonce + ":" + ha2));
            }
            if (opaque != null)
            {
                sb.AppendFormat(", opaque=\"{0}\"", opaque);
            }
            return new AuthenticationHeaderValue("Digest", sb.ToString());
        }

        private static string Md5Hex(string text)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
