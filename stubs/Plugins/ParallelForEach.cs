// Stand-in for Dasync.Collections (library not served here): ParallelForEachAsync runs the action
// for each item with at most maxDegreeOfParallelism running at once; once the token is cancelled
// no further item starts, the running ones are awaited and OperationCanceledException is thrown.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public static class ParallelForEachExtensions
    {
        public static async Task ParallelForEachAsync<T>(this IEnumerable<T> collection, Func<T, Task> asyncItemAction,
            int maxDegreeOfParallelism, CancellationToken cancellationToken = default)
        {
            using (var slots = new SemaphoreSlim(Math.Max(1, maxDegreeOfParallelism)))
            {
                var running = new List<Task>();
                try
                {
                    foreach (var item in collection)
                    {
                        await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                        running.Add(Run(item));
                    }
                }
                finally
                {
                    await Task.WhenAll(running).ConfigureAwait(false);
                }

                async Task Run(T item)
                {
                    try
                    {
                        await asyncItemAction(item).ConfigureAwait(false);
                    }
                    finally
                    {
                        slots.Release();
                    }
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
