// Stand-in base: a plain HTTP server on one loopback address, for the hosts (cloud service,
// S3, cameras) that this machine does not have.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace StandIns
{
    public abstract class HttpStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Address { get; }
        public int Port { get; }

        protected HttpStandIn(string address, int port)
        {
            Address = address;
            Port = port;
            listener.Prefixes.Add($"http://{address}:{port}/");
        }

        public virtual void Start()
        {
            listener.Start();
            Task.Run(Loop);
        }

        public virtual void Dispose()
        {
            listener.Close();
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Handle(context);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        Reply(context, 500, e.Message);
                    }
                });
            }
        }

        protected abstract Task Handle(HttpListenerContext context);

        protected static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>Query string and urlencoded form fields together.</summary>
        protected static NameValueCollection ReadParameters(HttpListenerRequest request, byte[] body)
        {
            var parameters = HttpUtility.ParseQueryString(request.Url.Query);
            if ((request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
            {
                parameters.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
            }
            return parameters;
        }

        /// <summary>True when the request carries Basic credentials for user and password; else answers 401.</summary>
        protected static bool CheckBasic(HttpListenerContext context, string user, string password)
        {
            var header = context.Request.Headers["Authorization"] ?? "";
            if (header.StartsWith("Basic ")
                && Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))) == user + ":" + password)
            {
                return true;
            }
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"camera\"");
            Reply(context, 401, "Unauthorized");
            return false;
        }

        protected static void Reply(HttpListenerContext context, int status, string body, string contentType = "text/plain")
        {
            Reply(context, status, Encoding.UTF8.GetBytes(body ?? ""), contentType);
        }

        protected static void Reply(HttpListenerContext context, int status, byte[] body, string contentType)
        {
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
