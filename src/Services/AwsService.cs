using System;
using System.Collections.Concurrent;
using System.IO;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace JalveRen.Services
{
    public class AwsService
    {
        private static NLog.Logger LOGGER
            = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>One lock per bucket and key: downloads of one file wait for each other.</summary>
        private static readonly ConcurrentDictionary<string, AsyncLock> DownloadLocks = new ConcurrentDictionary<string, AsyncLock>();

        /// <summary>Local paths of the keys this run has downloaded: each is written once (keys carry the version).</summary>
        private static readonly ConcurrentDictionary<string, string> DownloadedPaths = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Downloads from the "spyderfw" bucket.
        /// </summary>
        public static Task<string> DownloadFirmware(string keyName)
        {
            return DownloadFile(keyName, "spyderfw");
        }

        /// <summary>
        /// Downloads from the "spyderplugin" bucket.
        /// </summary>
        public static Task<string> DownloadPlugin(string keyName)
        {
            return DownloadFile(keyName, "spyderplugin");
        }

        /// <summary>
        /// Returns the local path under the temp folder's "qualatix" directory, or null if S3
        /// reports an error. Any other exception propagates.
        /// </summary>
        public static async Task<string> DownloadFile(string keyName,
            string bucket)
        {
            string id = bucket + "/" + keyName;
            using (await DownloadLocks.GetOrAdd(id, _ => new AsyncLock()).LockAsync())
            using (IAmazonS3 client
                = new AmazonS3Client("YOUR_AWS_ACCESS_KEY_ID",
                    "YOUR_AWS_SECRET_ACCESS_KEY", RegionEndpoint.APNortheast1))
            {
                if (DownloadedPaths.TryGetValue(id, out string downloadedPath))
                {
                    return downloadedPath;
                }
                try
                {
                    GetObjectRequest request = new GetObjectRequest {
                        BucketName = bucket,
                        Key = keyName
                    };

                    using (GetObjectResponse response = client.GetObject(request))
                    {
                        string destinationPath = System.IO.Path.Combine(Path.GetTempPath(), "qualatix", keyName);
                        // Append is false, so an earlier run's download of the same key is overwritten.
                        await response.WriteResponseStreamToFileAsync(destinationPath, false, System.Threading.CancellationToken.None);
                        return DownloadedPaths[id] = destinationPath;
                    }
                }
                catch (AmazonS3Exception e)
                {
                    LOGGER.Error(e, "Failed to download firmware. msg={0}", e.ToString());
                }
            }
            return null;
        }
    }
}
