/*
 * Holds one trace's header values as settable auto-properties, with no validation, defaults of
 * zero and no conversion between fields.
 */
namespace Cyvelio.GroundModel.Core.SegyScanner;

/// <summary>
/// Mutable trace-header model for the read path.
/// </summary>
public class TraceHeader
{
    /// <summary>
    /// TraceNr is a long, unlike the int sequence numbers below.
    /// </summary>
    public long TraceNr { get; set; }

    public int TraceSeqNumberWithinLine { get; set; }

    public int TraceSeqNumberWithinFile { get; set; }

    public int OriginalFieldRecordNumber { get; set; }

    public int TraceWithinOriginalFieldRecord { get; set; }

    public int EnergySourcePointNumber { get; set; }

    public int EnsembleNumber { get; set; }

    public int TraceNumberInEnsemble { get; set; }

    public int TraceIdentificationCode { get; set; }

    public double ElevationOfReceiverGroup { get; set; }

    public double SurfaceElevationAtSourceLocation { get; set; }

    public double SourceDepthBelowSurface { get; set; }

    public double SeismicDatumElevationAtReceiverGroup { get; set; }

    public double SeismicDatumElevationAtSource { get; set; }

    public double WaterColumnHeightAtSourceLocation { get; set; }

    public double WaterColumnHeightAtReceiverGroupLocation { get; set; }

    /// <summary>
    /// Nothing here applies this scalar to the elevation and depth properties, so whether they are
    /// already scaled depends on the code that sets them.
    /// </summary>
    public int ElevationScalar { get; set; }

    public int CoordinateUnits { get; set; }

    /// <summary>
    /// Likewise kept beside the coordinate properties and never applied to them.
    /// </summary>
    public int CoordinateScalar { get; set; }

    public double SourceXCoordinate { get; set; }

    public double SourceYCoordinate { get; set; }

    public double GroupXCoordinate { get; set; }

    public double GroupYCoordinate { get; set; }

    public int LagTimeA { get; set; }

    public int LagTimeB { get; set; }

    public int DelayRecordingTime { get; set; }

    public int MuteTimeStart { get; set; }

    public int MuteTimeEnd { get; set; }

    public int TaperOverTravel { get; set; }

    public double EnsembleXCoordinate { get; set; }

    public double EnsembleYCoordinate { get; set; }

    public int NumberOfSamplesInThisTrace { get; set; }

    public int SampleIntervalForThisTrace { get; set; }

    /// <summary>
    /// The recording date and time stay as separate integer parts, and no DateTime is built from
    /// them.
    /// </summary>
    public int YearDataRecorded { get; set; }

    public int DayOfYear { get; set; }

    public int HourOfDay { get; set; }

    public int MinuteOfHour { get; set; }

    public int SecondOfMinute { get; set; }

    public int TimeBasicCode { get; set; }

    public int Inline { get; set; }

    public int Crossline { get; set; }

    /// <summary>
    /// Shotpoint is a double, and its scalar is held separately and left unapplied.
    /// </summary>
    public double Shotpoint { get; set; }

    public int ShotpointScalar { get; set; }

    /// <summary>
    /// TimeScalar is only stored; the lag, delay and mute times above remain unscaled integers as
    /// set.
    /// </summary>
    public int TimeScalar { get; set; }
}
