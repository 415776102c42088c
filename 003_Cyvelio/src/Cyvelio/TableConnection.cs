/*
 * Opens a table or feature class and keeps it with its datastore until disposed. Paths go through
 * DatabaseUtils with the feature class type, so a plain folder opens as a shapefile datastore.
 * Afterwards, featureClass and isFeatureClass tell whether the opened table is a feature class.
 */
using System;
using System.Collections.Generic;

using ArcGIS.Core.Data;

namespace Cyvelio
{
    public class TableConnection : IDisposable
    {
        public readonly Datastore datastore;
        public readonly Table table;

        /// <summary>
        /// Null when the opened table is not a feature class.
        /// </summary>
        public FeatureClass featureClass { get { return table as FeatureClass; } }
        public bool isFeatureClass { get { return table is FeatureClass; } }

        public TableConnection(string dbPath, string featureclassname)
        {
            datastore = DatabaseUtils.getDataStoreFromPath(dbPath, DatabaseUtils.ConnectionType.FEATURECLASS);
            if (datastore is Geodatabase geodb)
                this.table = geodb.OpenDataset<Table>(featureclassname);
            else if (datastore is FileSystemDatastore fileDb)
            {
                //When open file we mustn't add extension .shp
                if(featureclassname.ToLower().EndsWith(".shp"))
                {
                    // The check ignores case, so Roads.SHP opens as Roads.
                    featureclassname = featureclassname.Remove(featureclassname.Length - 4);
                }
                this.table = fileDb.OpenDataset<Table>(featureclassname);
            }
        }

        public void Dispose()
        {
            // The table is released before its datastore, and the null checks cover a table or
            // datastore that was never opened.
            table?.Dispose();
            datastore?.Dispose();
        }
    }
}
