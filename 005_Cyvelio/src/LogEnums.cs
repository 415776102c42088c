/*
 * Classifies log data as numeric or string, and log curves by category. NonNumeric and Undefined
 * share their values with String and Unknown.
 */
using System.Text.Json;

namespace Cyvelio;

public enum LogDataMeasurementDataType
{
  Numeric,
  String,
  Unknown,
  NonNumeric = String
}
public enum LogCategory
{
  Continous,
  Discrete,
  Unknown,
  Undefined = Unknown,
  Interval,
  OccuranceDepth,
  Y_only,
  Y_Depth_interval,
  Y_Elevation_Interval
}
