/*
 * Opens a geodatabase from a path and then one named feature class inside it, and disposes both
 * together. A separate static, string-keyed dictionary is shared for holding open geodatabases.
 */
using System;
using System.Collections.Generic;
using ArcGIS;
using ArcGIS.Core;
using ArcGIS.Core.Data;

namespace Cyvelio
{
    static class databaseConnectionCache
    {
        public static Dictionary<String, Geodatabase> openDatabases = new Dictionary<string, Geodatabase>();
    }

    class FeatureClassConnection: IDisposable
    {
        public readonly Geodatabase  geodatabase;
        public readonly FeatureClass featureClass;

        public FeatureClassConnection(String dbPath, String featureclassname)
        {
            // The cast throws InvalidCastException if the data store at the path is not a
            // geodatabase.
            geodatabase = (Geodatabase)DatabaseUtils.getDataStoreFromPath(dbPath);
            featureClass= geodatabase.OpenDataset<FeatureClass>(featureclassname);
        }


        /// <summary>
        /// The feature class is released before the geodatabase it was opened from.
        /// </summary>
        public void Dispose()
        {
            if(featureClass != null)
                featureClass.Dispose();
            if( geodatabase != null )
                geodatabase.Dispose();
        }
    }
}
