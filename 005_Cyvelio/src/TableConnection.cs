/*
 * Opens a table or feature class by name from a geodatabase or a shapefile datastore, and exposes
 * it through TableConnectionBase, whose featureClass, activeDefinitionQuery and isFeatureClass are
 * what callers read. This class sets no definition query, so activeDefinitionQuery is always null.
 */
using ArcGIS.Core.Data;
using System;
using System.Collections.Generic;

namespace Cyvelio
{
    public abstract class TableConnectionBase : IDisposable
    {
        public abstract FeatureClass featureClass
        {
            get;
        }

        public abstract string activeDefinitionQuery
        {
            get;
        }

        public abstract bool isFeatureClass
        {
            get;
        }

        public abstract bool Ok();

        public abstract void Dispose();

    }

    public class TableConnection : TableConnectionBase
    {
        public readonly Datastore datastore;
        public readonly ArcGIS.Core.Data.Table table;

        public override FeatureClass featureClass
        {
            // Null when the opened table is not a feature class, so check isFeatureClass first.
            get { return table as FeatureClass; }
        }


        public override bool isFeatureClass
        {
            get { return table is FeatureClass; }
        }

        public override string activeDefinitionQuery
        {
            get { return null; }
        }
        public TableConnection(string dbPath, string featureclassname)
        {
            datastore = DatabaseUtils.getDataStoreFromPath(dbPath, DatabaseUtils.ConnectionType.FEATURECLASS);
            // it could be geodatabase or shapefiles
            if (datastore is Geodatabase)
            {
                table = ((Geodatabase)datastore).OpenDataset<Table>(featureclassname);
            }
            else if (datastore is FileSystemDatastore)
            {
                // The shapefile datastore is given the name without its extension, so "wells.SHP"
                // opens as "wells"; the check ignores case, but the cut keeps the rest as written.
                if (featureclassname.ToLower().EndsWith(".shp"))
                {
                    featureclassname = featureclassname.Remove(featureclassname.Length - 4);
                }
                table = ((FileSystemDatastore)datastore).OpenDataset<Table>(featureclassname);
            }
        }

        public override bool Ok()
        {
            return table != null && datastore != null;
        }

        public override void Dispose()
        {
            // The table is released before the datastore it was opened from.
            table?.Dispose();
            datastore?.Dispose();
        }
    }
}
