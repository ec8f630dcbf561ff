/*
 * Serializes downloads to the same path across all instances with a per-path semaphore, and skips
 * the download when the file already exists. Subclasses supply only the transfer in DownloadImpl.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace JalveRen.Services
{
    public abstract class DownloadService
    {
        protected static ConcurrentDictionary<string, SemaphoreSlim> DLLockers = new ConcurrentDictionary<string, SemaphoreSlim>();

        // returns if path is available
        protected abstract Task<bool> DownloadImpl(string path, string url);

        public async Task<bool> Download(string path, string url)
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            var ret = false;

            // The static map gives every caller for one path the same semaphore. GetOrAdd may
            // construct an extra instance that is then discarded.
            var sem = DLLockers.GetOrAdd(path, new SemaphoreSlim(1, 1));

            // NOTE Mutual exclusion of Download.
            await sem.WaitAsync();
            try
            {
                // The check runs under the lock, so a caller waiting on the same path finishes
                // without downloading once the first caller has written the file.
                if (System.IO.File.Exists(path))
                {
                    ret = true;
                }
                else
                {
                    ret = await DownloadImpl(path, url);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                sem.Release();
            }
            // Any exception from the check or from DownloadImpl ends here as false. Directory
            // creation above sits outside the try, so its errors still reach the caller.
            return ret;
        }
    }
}
