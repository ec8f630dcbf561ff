using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalveRen.Utils.IProHttpRequests
{
    public static class IProHttpRequestsExtensions
    {
        private static readonly TimeSpan UPLOAD_TIMEOUT = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Posts content with extra headers (added unchecked), answering the camera's Basic or
        /// Digest challenge like HttpRequests.PostAsync2.
        /// </summary>
        public static Task<HttpResponseMessage> PostAsync2(this Uri uri, HttpContent content, Dictionary<string, string> headers, string user, string password)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
            HttpRequests.AddHeaders(request, headers);
            return HttpRequests.SendAsync(request, user, password, UPLOAD_TIMEOUT);
        }
    }
}
