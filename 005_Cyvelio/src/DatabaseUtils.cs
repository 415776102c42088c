/*
 * Opens an ArcGIS datastore from a path string, choosing its kind by prefix or extension. It can
 * be an in-memory geodatabase, a file geodatabase or an enterprise connection file. Only when the
 * caller passes a feature class or raster type can it also be a file-system datastore of
 * shapefiles or rasters.
 */
using ArcGIS.Core.Geometry;
using System;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;

namespace Cyvelio
{
    public class DatabaseUtils
    {
        public enum ConnectionType{
            FEATURECLASS,
            RASTER,
            NOT_LOCAL_FILE
        }
        public static Datastore getDataStoreFromPath(string dbPath, ConnectionType type = ConnectionType.NOT_LOCAL_FILE) {
            // dbPath could be memory/featureClassName
            if ( dbPath.StartsWith("memory") ) {
                // The text after the prefix is passed on, so "memory/wells" gives "/wells".
                return new Geodatabase(new MemoryConnectionProperties(dbPath.Substring("memory".Length)));
            }
            
            // The extension checks run before the type check, so a .gdb or .sde path opens as a
            // geodatabase whatever type is passed.
            if (dbPath.EndsWith(".gdb")) // dbPath is a *.gdb as a local file
            {
                return new Geodatabase(new FileGeodatabaseConnectionPath(new System.Uri(dbPath)));
            }
            else if (dbPath.EndsWith(".sde")) // dbPath is a *.sde connection file (for enterprise geodatabase)
            {
                return new Geodatabase(new DatabaseConnectionFile(new System.Uri(dbPath)));
            }
            else if(type != DatabaseUtils.ConnectionType.NOT_LOCAL_FILE)
            {
                var uri = new System.Uri(dbPath);
                FileSystemConnectionPath path;

                if (type == ConnectionType.FEATURECLASS)
                {
                    path = new FileSystemConnectionPath(uri, FileSystemDatastoreType.Shapefile);
                }
                else
                {
                    path = new FileSystemConnectionPath(uri, FileSystemDatastoreType.Raster);
                }
                return new FileSystemDatastore(path);
            }
            else{
                // Reached only with the default type and a path that is neither in memory nor ends
                // in .gdb or .sde.
                throw new Exception("Reading local file not supported");
            }
        }
    }
}
