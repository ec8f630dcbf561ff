// Stand-in base: a plain HTTP server on one loopback address, for the hosts (cloud service,
// S3, cameras) that this machine does not have.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace StandIns
{
    /// <summary>
    /// Serves HTTP on one address and port. Start begins listening and runs a loop that hands each
    /// request to the subclass's Handle on its own task, answering 500 with the exception message
    /// when Handle throws; the loop ends once Dispose closes the listener. Reply writes the status,
    /// type and body, closes the response and swallows any failure. ReadParameters merges query and
    /// urlencoded form fields by case-insensitive key. CheckBasic answers 401 itself, so callers
    /// only return on false. AnswerDatagrams answers UDP datagrams until its client is closed.
    /// </summary>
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

        /// <summary>
        /// Answers each datagram client receives with what answer makes of it (nothing for null),
        /// sent from client, or from a socket on address from when given; ends when client is closed.
        /// </summary>
        protected static async Task AnswerDatagrams(UdpClient client, Func<UdpReceiveResult, byte[]> answer, string from = null)
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await client.ReceiveAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var reply = answer(received);
                if (reply == null)
                {
                    continue;
                }
                if (from == null)
                {
                    await client.SendAsync(reply, reply.Length, received.RemoteEndPoint);
                    continue;
                }
                using (var sender = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
                {
                    await sender.SendAsync(reply, reply.Length, received.RemoteEndPoint);
                }
            }
        }

        protected static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Query and urlencoded form fields together, read without System.Web: under Mono its first
        /// use in the tests' domain replaces the configuration the program reads its settings from.
        /// </summary>
        protected static NameValueCollection ReadParameters(HttpListenerRequest request, byte[] body)
        {
            var parameters = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            var text = request.Url.Query.TrimStart('?');
            if ((request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
            {
                text += "&" + Encoding.UTF8.GetString(body);
            }
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = pair.IndexOf('=');
                string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
                parameters.Add(Decode(index < 0 ? pair : pair.Substring(0, index)), index < 0 ? "" : Decode(pair.Substring(index + 1)));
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
