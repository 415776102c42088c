using System;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;

namespace Cyvelio
{
    public abstract class RasterConnectionBase : IDisposable
    {
        public abstract BasicRasterDataset rasterDataset { get; protected set; }


        /// <summary>
        /// A full raster is used for RasterDataset. Other dataset kinds fall back to the default
        /// raster.
        /// </summary>
        public ArcGIS.Core.Data.Raster.Raster getRaster()
        {
            if (rasterDataset is RasterDataset rd){
                return rd.CreateFullRaster();
            }else{
                return rasterDataset.CreateDefaultRaster();
            }
        }
        /// <summary>
        /// Returns Ok signal if the items are all initialized properly
        /// </summary>
        /// <returns></returns>
        public abstract bool Ok();
        public abstract void Dispose();
    }

    /// <summary>
    /// Contains references to a Geodatabase and a RasterDataset combined with a spatial reference
    /// </summary>
    public class RasterConnection : RasterConnectionBase
    {
        public readonly Datastore datastore;
        public override BasicRasterDataset rasterDataset { get; protected set; }

        /// <summary>
        /// Initializes a RasterConnection with a RasterDataset in the Geodatabase at specified path
        /// </summary>
        /// <param name="dbPath">Path the geodatabase</param>
        /// <param name="rasterName">Name of the raster in the geodatabase</param>
        public RasterConnection(string dbPath, string rasterName)
        {
            datastore = DatabaseUtils.getDataStoreFromPath(dbPath, DatabaseUtils.ConnectionType.RASTER);
            rasterDataset = GetRasterDataset(rasterName);
            if(rasterDataset == null)
            {
                throw new Exception("Failed to open raster connection");
            }
        }

        private BasicRasterDataset GetRasterDataset(string rasterName)
        {
            if (datastore is Geodatabase gds)
            {
                return gds.OpenDataset<RasterDataset>(rasterName);
            }
            else if (datastore is FileSystemDatastore fds)
            {
                return fds.OpenDataset<RasterDataset>(rasterName);
            }

            // An unrecognised datastore kind yields null, which the constructor turns into an
            // exception.
            return null;
        }

        public override bool Ok()
        {
            return rasterDataset != null && datastore != null;
        }


 
        public override void Dispose()
        {
            // The dataset is released before its datastore.
            if (rasterDataset != null)
            {
                rasterDataset.Dispose();
            }
            if (datastore != null)
            {
                datastore.Dispose();
            }
        }
    }
}
