using System;
using StandIns;

namespace JalveRen.Tests
{
    /// <summary>
    /// Starts the cloud and S3 stand-ins with fresh state (use as IClassFixture&lt;CloudHosts&gt;) and
    /// points the program's S3 client at the S3 stand-in. Cloud holds the cloud's state.
    /// </summary>
    public class CloudHosts : IDisposable
    {
        public CloudStandIn Cloud { get; } = new CloudStandIn();
        private readonly S3StandIn s3 = new S3StandIn();

        public CloudHosts()
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:18081");
            Cloud.Start();
            s3.Start();
        }

        public void Dispose()
        {
            Cloud.Dispose();
            s3.Dispose();
        }
    }
}
