/*
 * Wraps one named list of log measurements as a curve. The constructor sorts it as continuous or
 * discrete by the type of its first measurement and computes the value range once. The
 * measured-depth range is computed on demand, for one curve or for a list of curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Cyvelio.LogDataMeasurement;

namespace Cyvelio
{
    public class LogCurve {
        public LogCurve(string LogID, string header, List<LogDataMeasurement> logValues) {
            LogId = LogID;
            Header = header;
            Category = LogCategory.Continous;
            LogValues = logValues;
            // First throws on an empty list, so a curve always has at least one value; the
            // category set above is then overwritten from this first element only.
            var firstValue = logValues.First();
            Category = firstValue is LogDataMeasurementC ? LogCategory.Continous : firstValue is LogDataMeasurementD ? LogCategory.Discrete : LogCategory.Unknown;
            LogValueMinMax = ValueMinMax(LogValues);
        }

        public string LogId { get; private set; }
        public string Header { get; private set; }

        public LogCategory Category { get; private set; }
        /// <summary>
        /// Takes the data type from the first measurement only.
        /// </summary>
        public LogDataMeasurementDataType LogType { get { return LogValues[0].DataType; } }
        public List<LogDataMeasurement> LogValues { get; private set; }
        public (double min, double max) LogValueMinMax { get; private set; }

        public static (double min, double max) ValueMinMax(List<LogDataMeasurement> values) {
            var valueList = values.Select(v => Convert.ToDouble(v.Value)).ToList();
            var minValue = valueList.Min();
            var maxValue = valueList.Max();
            return (minValue, maxValue);
        }

        /// <summary>
        /// Recomputed on every read, not cached.
        /// </summary>
        public (double min, double max) MDMinMax { get { return FindMDMinMax(this); } }

        public static (double min, double max) FindMDMinMax(LogCurve curve) {
            if(curve.Category == LogCategory.Continous) {
                // Any measurement that is not continuous counts as depth 0 here.
                var mds = curve.LogValues.Select(x => (x as LogDataMeasurementC)?.MD ?? 0).ToList();
                var min = mds.Min();
                var max = mds.Max();                
                return (min, max);
            } else {
                // Discrete and Unknown curves take both depth columns together, e.g. MD1 {10, 20}
                // and MD2 {15, 30} give (10, 30); a continuous measurement counts as 0.
                var mds1 = curve.LogValues.Select(x => (x as LogDataMeasurementD)?.MD1 ?? 0).ToList();
                var mds2 = curve.LogValues.Select(x => (x as LogDataMeasurementD)?.MD2 ?? 0).ToList();
                var mds = mds1.Concat(mds2).ToList();
                var min = mds.Min();
                var max = mds.Max();
                return (min, max);
            }
        }

        public static (double min, double max) FindMDMinMax(List<LogCurve> curves) {
            // Combines the curves by the lowest minimum and the highest maximum; an empty list
            // throws in Min.
            var minMaxList = curves.Select(c => FindMDMinMax(c)).ToList();
            var mins = minMaxList.Select(mm => mm.min).ToList();
            var maxs = minMaxList.Select(mm => mm.max).ToList();
            var min = mins.Min();
            var max = maxs.Max();
            return (min, max);
        }
    }
}
