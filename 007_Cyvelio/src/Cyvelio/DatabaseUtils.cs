/*
 * Opens ArcGIS datastores and datasets from a path string. getDataStoreFromPath picks an
 * in-memory, file geodatabase or enterprise connection by the path's prefix or suffix. Other paths
 * become a shapefile or raster file-system store, chosen by the requested type. TableConnection
 * and RasterConnection call it, open a named dataset, and dispose both dataset and store together.
 * TableConnection can do its opening inside FileGdbLock's write operation.
 */
#nullable enable

using System;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using Cyvelio.IO;

namespace Cyvelio
{
    class DatabaseUtils
    {
        public enum ConnectionType
        {
            FEATURECLASS,
            RASTER,
            NOT_LOCAL_FILE
        }

        /// <summary>
        /// The memory, .gdb and .sde checks come before the type check and are case-sensitive.
        /// Because of that, the NOT_LOCAL_FILE default only makes other paths throw.
        /// </summary>
        public static Datastore getDataStoreFromPath(string dbPath, ConnectionType type = ConnectionType.NOT_LOCAL_FILE)
        {
            if (dbPath.StartsWith("memory"))
            {
                // Substring(6) strips the six-letter "memory" prefix, so "memoryscratch" opens
                // "scratch".
                var MemODB = new MemoryConnectionProperties(dbPath.Substring(6));
                return new Geodatabase(MemODB);
            }
            // File geodatabase auto-detect
            if (dbPath.EndsWith(".gdb"))
            {
                return new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(dbPath)));
            }
            // Enterprise DB auto-detect
            if (dbPath.EndsWith(".sde"))
            {
                return new Geodatabase(new DatabaseConnectionFile(new Uri(dbPath)));
            }
            if (type == ConnectionType.NOT_LOCAL_FILE)
            {
                throw new Exception("Reading local file not supported");
            }
            // Local file
            var uri = new Uri(dbPath);
            ArcGIS.Core.Data.FileSystemConnectionPath connectionType;
            // Any other type, which here can only be RASTER, opens a raster store.
            if (type == ConnectionType.FEATURECLASS)
            {
                connectionType =
                    new ArcGIS.Core.Data.FileSystemConnectionPath(uri, FileSystemDatastoreType.Shapefile);
            }
            else
            {
                connectionType =
                    new ArcGIS.Core.Data.FileSystemConnectionPath(uri, FileSystemDatastoreType.Raster);
            }

            return new FileSystemDatastore(connectionType);
        }
    }

    class TableConnection : IDisposable
    {
        public Datastore? datastore;
        public Table? table;
        public FeatureClass? featureClass => table as FeatureClass;
        public bool isFeatureClass => table is FeatureClass;

        /// <summary>
        /// File-system stores open a shapefile by its bare name, so a ".shp" suffix in any case is
        /// cut off, turning "roads.SHP" into "roads".
        /// </summary>
        private void Connect(string dbPath, string featureclassname)
        {
            datastore = DatabaseUtils.getDataStoreFromPath(dbPath, DatabaseUtils.ConnectionType.FEATURECLASS);
            if (datastore is Geodatabase)
            {
                table = ((Geodatabase)datastore).OpenDataset<Table>(featureclassname);
            }
            else if (datastore is FileSystemDatastore)
            {
                if (featureclassname.ToLower().EndsWith(".shp"))
                {
                    featureclassname = featureclassname.Remove(featureclassname.Length - 4);
                }
                table = ((FileSystemDatastore)datastore).OpenDataset<Table>(featureclassname);
            }
        }

        /// <summary>
        /// With the lock, Connect gets the path that FileGdbLock passes to its callback, not dbPath
        /// itself.
        /// </summary>
        public TableConnection(string dbPath, string featureclassname, bool withLock = true)
        {
            if (!withLock)
            {
                Connect(dbPath, featureclassname);
            }
            else
            {
                FileGdbLock locker = new FileGdbLock();
                locker.PerformWriteOperation(dbPath, (path) =>
                {
                    Connect(path, featureclassname);
                });
            }
        }

        public void Dispose()
        {
            // The table is released before the datastore it was opened from.
            table?.Dispose();
            datastore?.Dispose();
        }
    }

    public class RasterConnection : IDisposable
    {
        public readonly Datastore? datastore;
        public readonly RasterDataset? rasterDataset;

        /// <summary>
        /// If the store is neither kind, rasterDataset stays null. Both fields are set only here.
        /// </summary>
        public RasterConnection(string dbPath, string rasterName)
        {
            this.datastore = DatabaseUtils.getDataStoreFromPath(dbPath, DatabaseUtils.ConnectionType.RASTER);
            if (this.datastore is Geodatabase)
            {
                this.rasterDataset = ((Geodatabase)this.datastore).OpenDataset<RasterDataset>(rasterName);
            }
            else if (this.datastore is FileSystemDatastore)
            {
                this.rasterDataset = ((FileSystemDatastore)this.datastore).OpenDataset<RasterDataset>(rasterName);
            }
        }

        /// <summary>
        /// "C:\data\x.gdb\dem" splits into the store "C:\data\x.gdb" and the raster "dem", so the
        /// .gdb check in getDataStoreFromPath applies.
        /// </summary>
        public RasterConnection(string rasterPath)
            : this(System.IO.Path.GetDirectoryName(rasterPath)!, System.IO.Path.GetFileName(rasterPath))
        {
        }

        public void Dispose()
        {
            if (this.rasterDataset != null) this.rasterDataset.Dispose();
            if (this.datastore != null) this.datastore.Dispose();
        }
    }
}
