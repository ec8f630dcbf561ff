/*
 * Downloads a firmware file to a local path by stripping a fixed host prefix from the given URL,
 * rebuilding it with ApiUrlBuilder, and starting a WebClient transfer. The transfer's completion
 * event sets a ManualResetEvent, which is awaited on a pool thread. The result is true only when
 * the transfer finished without error or cancellation and the file exists.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using static JalveRen.Utils.HttpRequests;

namespace JalveRen.Services
{
    internal class SystemFirmwareDownloadService : DownloadService
    {
        private static readonly string ApiPrefix = "https://app.cloudvendor.example";
        public SystemFirmwareDownloadService()
        {
        }

        protected override async Task<bool> DownloadImpl(string path, string url)
        {
            // A URL that lacks this prefix passes through unchanged and goes to Path as it is.
            var apiPath = url.Replace(ApiPrefix, "");
            var urlFinal = new ApiUrlBuilder()
                            .Path(apiPath)
                            .Build("&");
            using var mr = new ManualResetEvent(false);
            mr.Reset();
            using var wc = new WebClient();
            Exception error = null;
            var cancelled = false;
            // The handler stores the outcome before setting the event, so both values are set by
            // the time WaitOne returns.
            wc.DownloadFileCompleted += (sender, args) => { error = args.Error; cancelled = args.Cancelled; mr.Set(); };
            try
            {
                wc.DownloadFileAsync(new Uri(urlFinal), path);
                 await Task.Run(() => { mr.WaitOne(); });
            }
            catch (Exception)
            {
                return false;
            }
            // A failed or cancelled transfer can leave a partial or empty file, which a later
            // Download would take as done.
            if (error != null || cancelled)
            {
                File.Delete(path);
                return false;
            }
            return File.Exists(path);
        }
    }
}
