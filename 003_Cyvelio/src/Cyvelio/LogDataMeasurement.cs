/*
 * Models measurements as records: an abstract base holding a data type and untyped value, and two
 * variants adding one or two doubles.
 */
namespace Cyvelio
{
    /// <summary>
    /// Value is typed object, so readers must cast it; record equality compares it through its own
    /// Equals.
    /// </summary>
    public abstract record LogDataMeasurement(LogDataMeasurementDataType DataType, object Value);
    public record LogDataMeasurementD(LogDataMeasurementDataType DataType, double MD1, double MD2, object Value) : LogDataMeasurement(DataType, Value);
    public record LogDataMeasurementC(LogDataMeasurementDataType DataType, double MD, object Value) : LogDataMeasurement(DataType, Value);
}
