/*
 * Process-wide cache of RasterReader objects keyed by string, guarded by one reader-writer lock.
 * getReader returns a cached reader or builds one with the supplied factory on the first request
 * for a key. InvalidateReader disposes and removes a single entry, so the next getReader for that
 * key builds a fresh reader.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using System.Collections.Generic;
using System.Threading;
namespace Cyvelio {
    public class SeismicRasterCache {
        private static readonly ReaderWriterLockSlim lockSlim = new ReaderWriterLockSlim();
        private static Dictionary<string, RasterReader> cacheData;
        public static void InvalidateReader(string key) {
            lockSlim.EnterWriteLock();
            try {

                if (cacheData != null
                    && cacheData.TryGetValue(key, out var reader)) {
                    reader.Dispose();
                    cacheData.Remove(key);
                }
            } finally {
                lockSlim.ExitWriteLock();
            }
        }

        internal static RasterReader getReader(string key, System.Func<RasterReader> createReader) {
            
            RasterReader reader = null;
            lockSlim.EnterReadLock();
            try {

                if (cacheData == null) {
                    cacheData = new Dictionary<string, RasterReader>();
                }
                if (cacheData.TryGetValue(key, out reader)) return reader;

            } finally {
                lockSlim.ExitReadLock();
            }

            // Another thread may add the key between releasing the read lock and taking the write
            // lock, so the key is checked again; the factory runs while the write lock is held.
            lockSlim.EnterWriteLock();
            try {
                if (!cacheData.TryGetValue(key, out reader)) {
                    reader = createReader();
                   
                    cacheData.Add(key, reader);
                }


            } finally {
                lockSlim.ExitWriteLock();
            }

            return reader;

        }

    }
}
