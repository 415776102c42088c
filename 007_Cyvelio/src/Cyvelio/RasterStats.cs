/*
 * Reads raster statistics and dimensions by running the ArcGIS "GetRasterProperties_management"
 * geoprocessing tool once per property. The work runs inside QueuedTask.Run, and the caller blocks
 * on .Result until it finishes. GetRasterStat fetches one statistic as a nullable double.
 * GetRasterStats fetches eight properties and packs them into a RasterStats instance, or returns
 * null if any one is missing.
 */
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;

namespace Cyvelio
{
    internal class RasterStats
    {
        /// <summary>
        /// Fields are only filled by GetRasterStats; ValueType holds the integer code the tool
        /// returns for VALUETYPE.
        /// </summary>
        public double Minimum;
        public double Maximum;
        public double Mean;
        public double Std;
        public int ValueType;
        public int RowCount;
        public int ColumnCount;
        public int BandCount;

        public enum Property
        {
            MAXIMUM,
            MINIMUM,
            MEAN,
            STD
        }

        /// <summary>
        /// Returns null when the tool yields no value; otherwise the returned value is converted to
        /// double.
        /// </summary>
        public static double? GetRasterStat(string filename, Property property)
        {
            var task = QueuedTask.Run(() =>
            {
                // The enum member name is passed as the tool's property type, e.g. Property.MEAN
                // becomes "MEAN".
                string statType = property.ToString();
                string bandName = null;
                var p = Geoprocessing.MakeValueArray(filename, statType, bandName);
                var environments = Geoprocessing.MakeEnvironmentArray(overwriteoutput: true);
                // ExecuteToolAsync is awaited synchronously with .Result inside the queued task,
                // so the tool finishes before its return value is read.
                var ret = Geoprocessing.ExecuteToolAsync("GetRasterProperties_management", p, environments, null, null,
                    GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.RefreshProjectItems).Result;
                return ret.ReturnValue;
            });
            if (task.Result == null)
            {
                return null;
            }
            return Convert.ToDouble(task.Result);
        }    

        /// <summary>
        /// Runs the tool eight times in sequence, so it takes roughly eight single-property calls.
        /// </summary>
        public static RasterStats GetRasterStats( string filename )
        {
            var task = QueuedTask.Run(() =>
            {
                string bandname = null;
                var environments = Geoprocessing.MakeEnvironmentArray(overwriteoutput: true);
                // Shared helper for the four floating-point statistics; the integer helper below
                // differs only in converting with ToInt32.
                Func<string, double?> fgetStat = property =>
                {
                    var p = Geoprocessing.MakeValueArray(filename, property, bandname);
                    var ret = Geoprocessing.ExecuteToolAsync("GetRasterProperties_management", p, environments, null, null,
                        GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.RefreshProjectItems).Result;
                    if (ret.ReturnValue == null)
                    {
                        return null;
                    }
                    return Convert.ToDouble(ret.ReturnValue);
                };
                Func<string, int?> fgetInt = property =>
                {
                    var p = Geoprocessing.MakeValueArray(filename, property, bandname);
                    var ret = Geoprocessing.ExecuteToolAsync("GetRasterProperties_management", p, environments, null, null,
                        GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.RefreshProjectItems).Result;
                    if (ret.ReturnValue == null)
                    {
                        return null;
                    }
                    return Convert.ToInt32(ret.ReturnValue);
                }; 
                
                double? min = fgetStat( "MINIMUM");
                double? max = fgetStat( "MAXIMUM");
                double? mean = fgetStat( "MEAN");
                double? std = fgetStat( "STD");
                int? type = fgetInt("VALUETYPE");
                int? rowCount = fgetInt("ROWCOUNT");
                int? columnCount = fgetInt("COLUMNCOUNT");
                int? bandCount = fgetInt("BANDCOUNT");
                // All-or-nothing: one missing property discards the rest and the method returns
                // null.
                if (min == null || max == null || mean == null || std == null || type == null || rowCount == null || columnCount == null || bandCount == null)
                {
                    return null;
                }
                return new RasterStats()
                {
                    Minimum = min.Value, 
                    Maximum = max.Value, 
                    Std = std.Value, 
                    Mean = mean.Value, 
                    ValueType = type.Value, 
                    RowCount = rowCount.Value,
                    ColumnCount = columnCount.Value,
                    BandCount = bandCount.Value
                };
            });
            return task.Result;
        }
    }
}
