using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalveRen.Utils
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Runs body for every item, at most maxDegreeOfParallelism at a time. Items not started
        /// when the token is cancelled are skipped; then the call returns normally if
        /// suppressCancellation is true, otherwise it throws OperationCanceledException.
        /// </summary>
        public static async Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> body, int maxDegreeOfParallelism, CancellationToken token, bool suppressCancellation)
        {
            using (var semaphore = new SemaphoreSlim(maxDegreeOfParallelism))
            {
                var tasks = source.Select(async item =>
                {
                    try
                    {
                        await semaphore.WaitAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    try
                    {
                        if (!token.IsCancellationRequested)
                        {
                            await body(item);
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }).ToList();
                await Task.WhenAll(tasks);
            }
            if (!suppressCancellation)
            {
                token.ThrowIfCancellationRequested();
            }
        }
    }
}
