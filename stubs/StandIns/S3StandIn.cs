// Stand-in for Amazon S3 on 127.0.0.1:18081: path-style GET /{bucket}/{key} answers the file
// s3/{bucket}/{key} beside this program, or NoSuchKey.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace StandIns
{
    /// <summary>
    /// Serves GETs from files under DataFolder's s3 folder; unlike S3, it checks no signature and
    /// answers NoSuchKey to every other method.
    /// </summary>
    public class S3StandIn : HttpStandIn
    {
        public S3StandIn() : base("127.0.0.1", 18081)
        {
        }

        protected override Task Handle(HttpListenerContext context)
        {
            var file = Path.Combine(CloudStandIn.DataFolder, "s3", Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            if (context.Request.HttpMethod == "GET" && File.Exists(file))
            {
                context.Response.AddHeader("ETag", "\"" + CloudStandIn.Md5(file) + "\"");
                Reply(context, 200, File.ReadAllBytes(file), "application/octet-stream");
            }
            else
            {
                Reply(context, 404, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>NoSuchKey</Code>"
                    + "<Message>The specified key does not exist.</Message></Error>", "application/xml");
            }
            return Task.CompletedTask;
        }
    }
}
