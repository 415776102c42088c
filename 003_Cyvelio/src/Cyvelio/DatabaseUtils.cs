/*
 * Opens an ArcGIS Pro datastore for a path, choosing the connection kind from the path's form.
 * Memory, file geodatabase and .sde paths are recognised first, whatever type is requested. Only
 * other paths fall through to the ConnectionType argument, which picks a shapefile or raster
 * folder datastore, or throws when left at its default.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using System;

namespace Cyvelio
{
    public class DatabaseUtils
    {
        /// <summary>
        /// States what a plain folder path holds; the default, NOT_LOCAL_FILE, refuses folder
        /// paths.
        /// </summary>
        public enum ConnectionType
        {
            FEATURECLASS = 0,
            RASTER = 1,
            NOT_LOCAL_FILE = 2
        }

        public static Datastore getDataStoreFromPath(string dbPath, ConnectionType type = ConnectionType.NOT_LOCAL_FILE)
        {
            // The memory prefix is cut off and the rest names the in-memory geodatabase, e.g.
            // memoryScratch gives Scratch.
            if (dbPath.StartsWith("memory"))
            {
                return new Geodatabase(
                  new MemoryConnectionProperties(dbPath.Substring(6)));
            }
            else if (dbPath.EndsWith(".gdb"))
            {
                return new Geodatabase(
                  new FileGeodatabaseConnectionPath(new Uri(dbPath)));
            }
            else if (dbPath.EndsWith(".sde"))
            {
                return new Geodatabase(
                  new DatabaseConnectionFile(new Uri(dbPath)));
            }
            else if (type == ConnectionType.NOT_LOCAL_FILE) // If not local Raster or FeatureClass
            {
                throw new Exception("Reading local file not supported");
            }
            else
            {
                Uri uri = new Uri(dbPath);

                FileSystemConnectionPath path;
                // Any type other than FEATURECLASS that reaches here opens the folder as rasters.
                if (type == ConnectionType.FEATURECLASS)
                    path = new FileSystemConnectionPath(uri, FileSystemDatastoreType.Shapefile);
                else
                    path = new FileSystemConnectionPath(uri, FileSystemDatastoreType.Raster);

                return new FileSystemDatastore(path);
            }
        }
    }
}
