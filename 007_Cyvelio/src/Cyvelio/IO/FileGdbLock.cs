/*
 * Serializes write operations per file geodatabase path. Each path string maps to one single-slot
 * SemaphoreSlim, kept in a static dictionary that all instances share. The sync and async methods
 * both fetch that semaphore and wait up to 5000 ms for it. While holding it they run the caller's
 * delegate with the path, and a finally block releases it only if it was acquired. If the wait
 * times out, a TimeoutException is thrown and the delegate never runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvelio.IO
{
    public class FileGdbLock
    {
        /// <summary>
        /// Static, so separate FileGdbLock instances still share one semaphore per path. Keys use
        /// the default string comparer, so two spellings of the same folder get different
        /// semaphores and do not exclude each other.
        /// </summary>
        private static readonly Dictionary<string, SemaphoreSlim> locks = new();

        private SemaphoreSlim GetLock(string fileGDBPath)
        {
            // Locking the dictionary makes lookup-then-add atomic. Two threads asking for a new
            // path therefore get the same semaphore, and neither Add throws on a duplicate key.
            lock (locks)
            {
                if (locks.TryGetValue(fileGDBPath, out var existingLock))
                {
                    return existingLock;
                }
                var newLock = new SemaphoreSlim(1, 1);
                locks.Add(fileGDBPath, newLock);
                return newLock;
            }
        }

        public void PerformWriteOperation(string fileGDBPath, Action<string> writeOperation)
        {
            var lockObject = GetLock(fileGDBPath);
            var acquired = false;
            try
            {
                acquired = lockObject.Wait(5000); // wait for 5 seconds for the lock
                if (acquired)
                {
                    writeOperation(fileGDBPath);
                }
                else
                {
                    throw new TimeoutException("Timeout waiting for lock");
                }
            }
            finally
            {
                // Releasing after a timed-out wait would push the count past its maximum of 1 and
                // throw SemaphoreFullException, so release happens only when acquired is true.
                if (acquired) lockObject.Release();
            }
        }

        public async Task PerformWriteOperationAsync(string fileGDBPath, Action<string> writeOperation)
        {
            var lockObject = GetLock(fileGDBPath);
            var acquired = false;
            try
            {
                // Only the wait is asynchronous; the delegate still runs synchronously on the
                // continuation while the semaphore is held.
                acquired = await lockObject.WaitAsync(5000);
                if (acquired)
                {
                    writeOperation(fileGDBPath);
                }
                else
                {
                    throw new TimeoutException("Timeout waiting for the lock.");
                }
            }
            finally
            {
                if (acquired) lockObject.Release();
            }
        }
    }

}
