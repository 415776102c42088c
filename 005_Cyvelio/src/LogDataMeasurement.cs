using Cyvelio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyvelio
{
    //- The LogDataMeasurement class represents a single measurement in a log data series with its position and value.
    public class LogDataMeasurement
    {

        /// <summary>
        /// Point measurement: the MD range and Z range both collapse to one value.
        /// </summary>
        public LogDataMeasurement(double MD, double Z, object Value)
        {
            this.Value = Value;
            this.MD1 = MD;
            this.MD2 = MD;
            this.ZTop = Z;
            this.ZBase = Z;
        }

        public LogDataMeasurement(double MD1, double MD2, double ZTop, double ZBase, object Value)
        {
            this.Value = Value;
            this.MD1 = MD1;
            this.MD2 = MD2;
            this.ZTop = ZTop;
            this.ZBase = ZBase;
        }

        public double MD1 { get; init; }
        public double MD2 { get; init; }
        public double ZTop { get; init; }
        public double ZBase { get; init; }
        public object Value { get; init; }

        /// <summary>
        /// Accepts any number style in invariant culture, so "1,000" parses as 1000, and "1,5" also
        /// parses (as 15) instead of being rejected. Returns null instead of throwing.
        /// </summary>
        public static double? TryToDouble(string v)
        {
            var pro = CultureInfo.InvariantCulture.NumberFormat;
            if (Double.TryParse(v, NumberStyles.Any, pro, out double value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }
        public static LogDataMeasurementDataType AGSStandardToLogDataType(string type)
        {
            // Type codes ending in DP, SF or SCI count as numeric; everything else is stored as
            // text.
            if (type.EndsWith("DP") || type.EndsWith("SF") || type.EndsWith("SCI"))
            {
                return LogDataMeasurementDataType.Numeric;
            }
            else
            {
                return LogDataMeasurementDataType.String;
            }
        }
        public static string LogDataTypeToString(LogDataMeasurementDataType type)
        {
            switch (type)
            {
                case LogDataMeasurementDataType.Numeric:
                    return "Double";

                case LogDataMeasurementDataType.String:
                default:
                    return "String";
            }
        }
        public static ArcGIS.Core.Data.FieldType LogDataMeasurementDataTypeToEsriFieldType(LogDataMeasurementDataType dt)
        {
            var fieldType = dt switch
            {
                LogDataMeasurementDataType.Numeric => ArcGIS.Core.Data.FieldType.Double,
                LogDataMeasurementDataType.String => ArcGIS.Core.Data.FieldType.String,
                _ => throw new ArgumentOutOfRangeException(nameof(dt), $"Not expected log data type value: {dt}"),
            };
            return fieldType;
        }
    }

    // - The LogData class represents a log data series with multiple measurements.
    public class LogData
    {

        public delegate double LinearMapping(double input);
        private LinearMapping MDToZ = null;
        private LinearMapping MDToNearIndex = null;

        /// <summary>
        /// LogValues is assumed sorted by ascending MD, since index lookup and the interval scans
        /// depend on that order.
        /// </summary>
        public LogData(string LogID, string group, string header, string unit, LogCategory category, LogDataMeasurementDataType dataType, List<LogDataMeasurement> logValues)
        {
            LogId = LogID;
            Group = group;
            Unit = unit;
            Header = header;
            DataType = dataType;
            // This assignment is overwritten by the category parameter below.
            Category = LogCategory.Continous;
            LogValues = logValues;
            Category = category;

            LogValueMinMax = (0, 0);

            // IsEmpty must be set before MDMinMax and ZMinMax are read, because both return (0,0)
            // when it is true.
            var empty = ValidLogValues.Count == 0;
            IsEmpty = empty;

            var md = this.MDMinMax;
            var z = this.ZMinMax;

            // Z range is reversed, so the mapping assumes Z decreases as MD increases
            // (elevation-like Z).
            this.MDToZ = CreateLinearMapping(md.Min, md.Max, z.Max, z.Min);
            // Gives a rough starting index by assuming evenly spaced MDs. With MD 0..100 and 11
            // values, MD 35 maps to 3.5 and rounds to 4.
            this.MDToNearIndex = CreateLinearMapping(md.Min, md.Max, 0, logValues.Count - 1);

            if (dataType == LogDataMeasurementDataType.Numeric && !empty)
            {
                this.LogValueMinMax = ValueMinMax(this.ValidLogValues);
            }
            else
            {
                this.LogValueMinMax = (0, 0);
            }

        }

        private bool IsEmpty_;
        public bool IsEmpty { get => IsEmpty_; set => IsEmpty_ = value; }

        /// <summary>
        /// Out-of-domain inputs return a domain bound, not a range bound. If domainMin equals
        /// domainMax, the slope becomes NaN or infinity.
        /// </summary>
        private static LinearMapping CreateLinearMapping(double domainMin, double domainMax, double rangeMin, double rangeMax)
        {
            // Calculate the slope and y-intercept of the linear mapping
            double slope = (rangeMax - rangeMin) / (domainMax - domainMin);
            double intercept = rangeMin - slope * domainMin;

            // Return a lambda function that returns the domain bound for inputs outside the domain range,
            // otherwise applies the linear transformation
            return input => input < domainMin ? domainMin : (input > domainMax ? domainMax : slope * input + intercept);
        }



        /// <summary>
        /// Returns (i,i) for an exact or single-interval hit, (i,i+1) for a continuous bracket, and
        /// (-1,-1) otherwise.
        /// </summary>
        public (int Index1, int Index2) FindIndexesWith(double md)
        {

            var mm = this.MDMinMax;

            if (this.LogValues.Count == 0 || md < mm.Min || md > mm.Max)
            {
                // Not matching any measurement
                return (-1, -1);
            }


            // firstmatch check
            var lvm = this.LogValues[0];
            if (md >= lvm.MD1 && md <= lvm.MD2)
            {
                // First measurement matched
                return (0, 0);
            }

            // lastmatch check
            var numberOfValies = this.LogValues.Count;
            lvm = this.LogValues[numberOfValies - 1];
            if (md >= lvm.MD1 && md <= lvm.MD2)
            {
                return (numberOfValies - 1, numberOfValies - 1);
            }

            // find closest index to md
            var index = Convert.ToInt32(this.MDToNearIndex(md));
            lvm = this.LogValues[index];

            // make sure that index starts with a smaller md
            while (lvm.MD1 > md)
            {
                index--;
                lvm = this.LogValues[index];
            }

            // Continuous logs bracket md between consecutive MD1 values. Discrete logs need an
            // interval with MD1 <= md <= MD2.
            if (Category == LogCategory.Continous)
            {
                for (int i = index; i <= (numberOfValies - 2); i++)
                {
                    // find the index that has match the md within start and end
                    var lm1 = this.LogValues[i];
                    if (lm1.MD1 == md)
                        return (i, i);

                    var lm2 = this.LogValues[i + 1];
                    if (lm2.MD1 == md) return (i + 1, i + 1);
                    if (md >= lm1.MD1 && md <= lm2.MD1) return (i, i + 1);
                }
            }
            else
            {
                for (int i = index; i < numberOfValies; i++)
                {
                    // find the index that has match the md within start and end
                    var lm1 = this.LogValues[i];
                    if (md >= lm1.MD1 && md <= lm1.MD2)
                        return (i, i);
                }
            }

            // no match found
            return (-1, -1);

        }

        /// <summary>
        /// Returns 0.0 when md is outside the log, which cannot be told apart from a real Z of
        /// zero.
        /// </summary>
        public double GetZAtMD(double md)
        {
            // Find the pair of indexes that bounds the requested MD
            var interval = this.FindIndexesWith(md);

            // If no interval was found, return 0
            if (interval.Index1 == -1 || interval.Index2 == -1)
            {
                return 0.0;
            }

            if (Category == LogCategory.Continous)
            {
                // If both indexes are the same, the requested MD is exactly at a known
                // measurement, so return that measurement's Z value
                if (interval.Index1 == interval.Index2)
                {
                    return (double)LogValues[interval.Index1].ZTop;
                }

                // Perform linear interpolation between the two measurements
                var lm1 = LogValues[interval.Index1];
                var lm2 = LogValues[interval.Index2];

                // Linear fraction between neighbours. For example, MD 10 to 20 with md 12.5 gives
                // 0.25.
                var fraction = (md - lm1.MD1) / (lm2.MD1 - lm1.MD1);

                var z1_d = (double)lm1.ZTop;
                var z2_d = (double)lm2.ZTop;
                // returns the interpolated Z value
                return z1_d + (z2_d - z1_d) * fraction;
            }

            if (Category == LogCategory.Discrete)
            {
                // normally MD1 == MD2 for discrete data
                int i1 = interval.Index1;
                var lp = LogValues[i1];
                var md1 = lp.MD1;
                var md2 = lp.MD2;
                //  Just return ZTop if MD1 == MD2
                if (md1 == md2) return lp.ZTop;

                //# Linear interpolation between ZTop and ZBase within the discrete interval
                var fraction = (md - md1) / (md2 - md1);
                var z1_d = lp.ZTop;
                var z2_d = lp.ZBase;
                return z1_d + (z2_d - z1_d) * fraction;
            }

            // should not ba able to get here, but just in case, return 0
            return 0;
        }

        public double? GetValueAtMDAsDouble(double md)
        {
            // Find the pair of indexes that bounds the requested MD
            var interval = this.FindIndexesWith(md);

            // If no interval was found, return null
            if (interval.Index1 == -1 || interval.Index2 == -1)
            {
                return null;
            }

            if (Category == LogCategory.Continous)
            {
                // If both indexes are the same, the requested MD is exactly at a known
                // measurement, so return that measurement's value
                if (interval.Index1 == interval.Index2)
                {
                    if (LogValues[interval.Index1].Value is null) return null;
                    return Convert.ToDouble(LogValues[interval.Index1].Value);
                }

                // Perform linear interpolation between the two measurements
                var lm1 = LogValues[interval.Index1];
                var lm2 = LogValues[interval.Index2];

                var fraction = (md - lm1.MD1) / (lm2.MD1 - lm1.MD1);

                if (lm1.Value is null || lm2.Value is null) return null;
                var z1_d = Convert.ToDouble(lm1.Value);
                var z2_d = Convert.ToDouble(lm2.Value);
                // returns the interpolated value
                return z1_d + (z2_d - z1_d) * fraction;
            }

            // Discrete values are constant over their interval, so there is no interpolation here.
            if (Category == LogCategory.Discrete)
            {
                // normally MD1 == MD2 for discrete data
                int index = interval.Index1;
                var lp = LogValues[index];
                var md1 = lp.MD1;
                var md2 = lp.MD2;
                if (lp.Value is null) return null;
                return Convert.ToDouble(lp.Value);
            }

            // should not be able to get here, but just in case, return null
            return null;
        }


        /// <summary>
        /// Returns the raw value at Index1 with no interpolation, even for continuous logs.
        /// </summary>
        public object? GetValueAtMD(double md)
        {
            // Find the pair of indexes that bounds the requested MD
            var interval = this.FindIndexesWith(md);

            // If no interval was found, return null
            if (interval.Index1 == -1 || interval.Index2 == -1)
            {
                return null;
            }

            var index = interval.Index1;
            return LogValues[index].Value;
        }




        public string LogId { get; init; }

        public string Group { get; init; }

        public string Unit { get; init; }

        public string Header { get; init; }

        public LogDataMeasurementDataType DataType { get; init; }

        public LogCategory Category { get; init; }

        public List<LogDataMeasurement> LogValues { get; init; }
        /// <summary>
        /// A new list is built on every read, so cache it in loops.
        /// </summary>
        public List<LogDataMeasurement> ValidLogValues => this.LogValues.Where(v => v.Value is not null).ToList();


        public (double Min, double Max) LogValueMinMax { get; init; }

        /// <summary>
        /// Throws on an empty list, and on values that do not convert to double.
        /// </summary>
        public static (double Min, double Max) ValueMinMax(List<LogDataMeasurement> values)
        {
            var nums = values.Select(v => Convert.ToDouble(v.Value)).ToList();
            var minValue = nums.Min();
            var maxValue = nums.Max();
            return (minValue, maxValue);
        }


        public (double Min, double Max) MDMinMax => this.IsEmpty == false ? FindMDMinMax(this) : (0, 0);


        public (double Min, double Max) ZMinMax => this.IsEmpty == false ? FindZMinMax(this) : (0, 0);



        /// <summary>
        /// Uses only non-null values, so MD bounds can be narrower than LogValues; the index
        /// mapping still spans the full list count.
        /// </summary>
        private static (double Min, double Max) FindMDMinMax(LogData curve)
        {
            var lvms = curve.LogValues
                .Where(v => v.Value is not null);
            if (curve.Category == LogCategory.Continous)
            {

                // just check md1 for continuous logs
                var mds = lvms.Select(x => x.MD1).ToList();
                var minmd = mds.Min();
                var maxmd = mds.Max();
                return (minmd, maxmd);
            }
            else
            {
                // check both md1 and md2 for discrete logs
                var md1s = lvms.Select(x => x.MD1).ToList();
                var md2s = lvms.Select(x => x.MD2).ToList();

                var mds = md1s.Concat(md2s).ToList();

                var minmd = mds.Min();
                var maxmd = mds.Max();
                return (minmd, maxmd);
            }
        }

        /// <summary>
        /// Returns (null,null) when every curve is empty.
        /// </summary>
        public static (double? Min, double? Max) FindMDMinMax(List<LogData> curves)
        {
            // Filter out empty curves and get their min and max MD values
            var mdRanges = curves
                .Where(c => !c.IsEmpty)
                .Select(c => FindMDMinMax(c))
                .ToList(); // Materialize results into a list for safer access

            var mins = mdRanges.Select(mm => mm.Min).ToList();
            var maxs = mdRanges.Select(mm => mm.Max).ToList();

            // Handle cases where no valid curves are present
            if (mins.Count == 0 || maxs.Count == 0)
            {
                return (null, null);
            }

            return (mins.Min(), maxs.Max());

        }
        /// <summary>
        /// Unlike the MD range, this includes measurements whose value is null.
        /// </summary>
        private static (double Min, double Max) FindZMinMax(LogData curve)
        {
            if (curve.Category == LogCategory.Continous)
            {
                // Use LINQ to directly access the Z property
                var zValues = curve.LogValues.Select(lv => lv.ZTop);
                var minZ = zValues.Min();
                var maxZ = zValues.Max();
                return (minZ, maxZ);
            }
            else
            {
                // Use LINQ to directly access the Z property
                var zValues1 = curve.LogValues.Select(lv => lv.ZTop);
                var zValues2 = curve.LogValues.Select(lv => lv.ZBase);
                // Use Min and Max to find the minimum and maximum values
                var minZ_0 = zValues1.Min();
                var maxZ_0 = zValues1.Max();
                var minZ_1 = zValues2.Min();
                var maxZ_1 = zValues2.Max();
                var minZ = Math.Min(minZ_0, minZ_1);
                var maxZ = Math.Max(maxZ_0, maxZ_1);
                return (minZ, maxZ);
            }
        }

        /// <summary>
        /// Combines each curve's min and max, so the result spans every non-empty curve.
        /// </summary>
        public static (double? Min, double? Max) FindZMinMax(List<LogData> curves)
        {

            // Handle cases where no valid curves are present
            if (curves == null || curves.Count == 0)
            {
                return (null, null);
            }

            // Filter out empty curves
            curves = curves
                .Where(c => !c.IsEmpty)
                .ToList();

            // Again, handle cases where no valid curves are present after filtering
            if (curves == null || curves.Count == 0)
            {
                return (null, null);
            }

            // Compute min/max Z for each valid curve
            var minMaxZRanges = curves.Select(c => c.ZMinMax);

            // Extract all min and max Z values from the ranges
            var allZMin = minMaxZRanges.Select(zr => zr.Min);
            var allZMax = minMaxZRanges.Select(zr => zr.Max);

            // Combine all Z values into a single sequence
            var allZValues = allZMin.Concat(allZMax);

            // Compute overall minimum and maximum Z values across all curves
            var minZ = allZValues.Min();
            var maxZ = allZValues.Max();

            return (minZ, maxZ);


        }


    }

}
