using System.Text.Json;

namespace Cyvelio;

public enum LogDataMeasurementDataType
{
  Numeric,
  String,
  Unknown
}
public enum LogCategory
{
  Continous,
  Discrete,
  Unknown
}
