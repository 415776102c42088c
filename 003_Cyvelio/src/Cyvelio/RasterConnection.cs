/*
 * Opens a raster dataset and holds it, together with the datastore it came from, until disposed.
 * The path is resolved through DatabaseUtils with the raster connection type. So a plain folder
 * opens as a raster folder datastore, while .gdb, .sde and memory paths open a geodatabase.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using System;
using System.IO;

namespace Cyvelio
{
    public class RasterConnection : IDisposable
    {
        public readonly Datastore datastore;
        public readonly RasterDataset rasterDataset;
        /// <summary>
        /// If the datastore is of neither kind, rasterDataset stays null.
        /// </summary>
        public RasterConnection(string dbPath, string rasterName)
        {
            datastore = DatabaseUtils.getDataStoreFromPath(dbPath, DatabaseUtils.ConnectionType.RASTER);
            if (datastore is Geodatabase geodb)
                this.rasterDataset = geodb.OpenDataset<RasterDataset>(rasterName);
            else if (datastore is FileSystemDatastore fileDb)
                this.rasterDataset = fileDb.OpenDataset<RasterDataset>(rasterName);

        }

        /// <summary>
        /// Splits a full path, e.g. C:\data\dem.gdb\elev opens dataset elev inside the geodatabase
        /// C:\data\dem.gdb.
        /// </summary>
        public RasterConnection(string rasterPath) : this(Path.GetDirectoryName(rasterPath), Path.GetFileName(rasterPath)) { }


        /// <summary>
        /// The dataset is released before the datastore that opened it.
        /// </summary>
        public void Dispose()
        {
            if (rasterDataset != null)
                rasterDataset.Dispose();
            if (datastore != null)
                datastore.Dispose();

        }
    }
}
