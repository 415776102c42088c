/*
 * Gives the string keys for properties in each trace's header, under C# constant names that often
 * differ from the key. Several values repeat BinaryHeaderConst keys, such as SampleInterval,
 * SamplesPerTrace and most sweep entries, so a key alone does not tell which header it belongs to.
 * As in that class, the values are const and are copied into callers at compile time.
 */
namespace Cyvelio.SegySDK.SegyIO;

/// <summary>
/// Provides names of the properties associated with header data within the sample trace.
/// </summary>
public static class TraceHeaderConst
{
    /// <summary>
    /// These two keys differ only in the suffix Line or File. Keep the pair distinct, since
    /// swapping them would still compile.
    /// </summary>
    public const string TraceSequenceNumberLine = "TraceSequenceLine";
    public const string TraceSequenceNumberFile = "TraceSequenceFile";
    public const string OriginalFieldRecordNumber = "FieldRecordNumber";
    public const string TraceNumberWithinOriginalFieldRecord = "TraceNumberField";
    public const string EnergySourcePointNumber = "EnergySourcePointNumber";
    public const string EnsembleNumber = "EnsembleNumber";
    public const string TraceNumberWithinEnsemble = "TraceNumberEnsemble";
    public const string TraceIdentificationCode = "TraceIdentificationCode";
    public const string NumberOfVerticallySummedTraces = "NumberVerticallySummedTraces";
    public const string NumberOfHorizontallyStackedTraces = "NumberHorizontallyStackedTraces";
    public const string DataUse = "DataUse";
    /// <summary>
    /// The key is Offset, not a longer form of the constant name, so searching for the constant
    /// name's words will not find this key.
    /// </summary>
    public const string DistanceSourcePointToReceiver = "Offset";
    public const string ReceiverGroupElevation = "ReceiverGroupElevation";
    public const string SurfaceElevationAtSource = "SurfaceElevationAtSource";
    public const string SourceDepthBelowSurface = "SourceDepthBelowSurface";
    public const string DatumElevationAtReceiverGroup = "DatumElevationAtReceiverGroup";
    public const string DatumElevationAtSource = "DatumElevationAtSource";
    public const string WaterDepthAtSource = "WaterDepthAtSource";
    /// <summary>
    /// The key text is used exactly as written, and its wording differs from the constant name. It
    /// must be kept as is for lookups to match.
    /// </summary>
    public const string WaterDepthAtReceiverGroup = "WaterDepthArtReceiverGroup";
    public const string ScalarForElevations = "ScalarForElevations";
    public const string ScalarForCoordinates = "ScalarForCoordinates";
    public const string SourceCoordinateX = "SourceCoordinateX";
    public const string SourceCoordinateY = "SourceCoordinateY";
    public const string ReceiverGroupCoordinateX = "ReceiverCoordinateX";
    public const string ReceiverGroupCoordinateY = "ReceiverCoordinateY";
    public const string CoordinateUnits = "CoordinateUnits";
    public const string WeatheringVelocity = "WeatheringVelocity";
    public const string SubWeatheringVelocity = "SubweatheringVelocity";
    public const string UpholeTimeAtSource = "UpholeTimeSource";
    public const string UpholeTimeAtReceiverGroup = "UpholeTimeReceiverGroup";
    public const string SourceStaticCorrection = "StaticCorrectionSource";
    public const string ReceiverGroupStaticCorrection = "StaticCorrectionReceiverGroup";
    public const string TotalStaticApplied = "TotalStaticApplied";
    /// <summary>
    /// LagTimeA, LagTimeB and DelayRecordingTime have keys that spell out the span each lag covers:
    /// header to time break, time break to shot, and shot to recording.
    /// </summary>
    public const string LagTimeA = "HeaderToTimeBreakLagTime";
    public const string LagTimeB = "TimeBreakToShotLagTime";
    public const string DelayRecordingTime = "ShotToRecordingLagTime";
    public const string MuteTimeStart = "MuteTimeStart";
    public const string MuteTimeEnd = "MuteTimeEnd";
    /// <summary>
    /// Holds the same key as BinaryHeaderConst.SamplesPerTrace, under a different constant name.
    /// </summary>
    public const string NumberOfSamplesIntrace = "SamplesPerTrace";
    /// <summary>
    /// Same key string as BinaryHeaderConst.SampleInterval.
    /// </summary>
    public const string SampleInterval = "SampleInterval";
    public const string GainTypeFieldInstruments = "GainTypeInstrument";
    public const string InstrumentGainConstant = "GainConstantInstrument";
    public const string InstrumentInitialGain = "GainInstrumentInitial";
    public const string Correlated = "Correlated";
    /// <summary>
    /// From here through TaperType, every key except SweepType is the same string as its
    /// BinaryHeaderConst counterpart.
    /// </summary>
    public const string SweepFrequencyStart = "SweepFrequencyStart";
    public const string SweepFrequencyEnd = "SweepFrequencyEnd";
    public const string SweepLength = "SweepLength";
    /// <summary>
    /// The key is SweepType here, while the binary header entry uses SweepTypeCode.
    /// </summary>
    public const string SweepType = "SweepType";
    public const string SweepTraceTaperLengthStart = "SweepTraceTaperLengthStart";
    public const string SweepTraceTaperLengthEnd = "SweepTraceTaperLengthEnd";
    public const string TaperType = "TaperType";
    public const string AliasFilterFrequency = "AliasFilterFrequency";
    public const string AliasFilterSlope = "AliasFilterSlope";
    public const string NotchFilterFrequency = "NotchFilterFrequency";
    public const string NotchFilterSlope = "NotchFilterSlope";
    public const string LowCutFrequency = "LowCutFrequency";
    public const string LowCutSlope = "LowCutSlope";
    public const string HighCutFrequency = "HighCutFrequency";
    public const string HighCutSlope = "HighCutSlope";
    /// <summary>
    /// The recording time keys are Year, DayOfYear, Hour, Minute and Second, which are shorter than
    /// the constant names.
    /// </summary>
    public const string YearDataRecorded = "Year";
    public const string DayOfYear = "DayOfYear";
    public const string HourOfDay = "Hour";
    public const string MinuteOfHour = "Minute";
    public const string SecondOfMinute = "Second";
    public const string TimeBasisCode = "TimeBasisCode";
    public const string TraceWeightingFactor = "TraceWeightingFactor";
    /// <summary>
    /// These keys use an "...Of..." wording that differs from the constant names. The RollSwitchOne
    /// key ends in P1 rather than One.
    /// </summary>
    public const string GeophoneGroupNumberRollSwitchOne = "GeophoneGroupNumberOfRollSwitchP1";
    public const string GeophoneGroupNumberTraceNumberOne = "GeophoneGroupNumberOfFirstTrace";
    public const string GeophoneGroupNumberLastTrace = "GeophoneGroupNumberOfLastTrace";
    public const string GapSize = "GapSize";
    public const string OverTravelTaper = "Overtravel";
    public const string XCoordinateEnsemble = "XCoordinateEnsemble";
    public const string YCoordinateEnsemble = "YCoordinateEnsemble";
    public const string InlineNumber = "InlineNumber";
    public const string CrosslineNumber = "CrosslineNumber";
    public const string ShotpointNumber = "ShotpointNumber";
    public const string ScalarForShotpoint = "ScalarForShotpoint";
    public const string TraceValueMeasurementUnit = "TraceUnitOfMeasure";
    /// <summary>
    /// Mantissa and exponent are separate keys, here for the transduction constant and below for
    /// source energy direction and source measurement.
    /// </summary>
    public const string TransductionConstantMantissa = "TransductionConstantMantisa";
    public const string TransductionConstantExponent = "TransductionConstantExponent";
    public const string TransductionUnit = "TransductionUnits";
    public const string DeviceTraceidentifier = "DeviceTraceId";
    public const string ScalarForTimeValues = "TimeScalar";
    public const string SourceTypeOrientation = "SourceType";
    public const string SourceEnergyDirectionMantissa = "SourceEnergyDirectionMantissa";
    public const string SourceEnergyDirectionExponent = "SourceEnergyDirectionExponent";
    public const string SourceMeasurementMantissa = "SourceMeasurementMantissa";
    public const string SourceMeasurementExponent = "SourceMeasurementExponent";
    public const string SourceMeasurementUnit = "SourceMeasurementUnit";
    public const string Angle = "Angle";
    public const string Azimuth = "Azimuth";
    /// <summary>
    /// Unassigned01 through Unassigned18 use a two-digit suffix in both the name and the key, so
    /// code that builds them from a counter must pad it to two digits.
    /// </summary>
    public const string Unassigned01 = "Unassigned01";
    public const string Unassigned02 = "Unassigned02";
    public const string Unassigned03 = "Unassigned03";
    public const string Unassigned04 = "Unassigned04";
    public const string Unassigned05 = "Unassigned05";
    public const string Unassigned06 = "Unassigned06";
    public const string Unassigned07 = "Unassigned07";
    public const string Unassigned08 = "Unassigned08";
    public const string Unassigned09 = "Unassigned09";
    public const string Unassigned10 = "Unassigned10";
    public const string Unassigned11 = "Unassigned11";
    public const string Unassigned12 = "Unassigned12";
    public const string Unassigned13 = "Unassigned13";
    public const string Unassigned14 = "Unassigned14";
    public const string Unassigned15 = "Unassigned15";
    public const string Unassigned16 = "Unassigned16";
    public const string Unassigned17 = "Unassigned17";
    /// <summary>
    /// This is the last of the eighteen unassigned keys. The suffix is 18, not 018 or 18 without
    /// padding on lower numbers.
    /// </summary>
    public const string Unassigned18 = "Unassigned18";
}
