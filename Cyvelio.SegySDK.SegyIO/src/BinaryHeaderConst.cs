/*
 * Maps C# constant names to the string keys that name binary file header properties, so callers
 * use these constants instead of typing the keys by hand.
 */
namespace Cyvelio.SegySDK.SegyIO;

/// <summary>
/// Provides names for location of properties with binary file header.
/// </summary>
public static class BinaryHeaderConst
{
    /// <summary>
    /// The constant name and its key often differ, as here. Lookups see only the string value, so
    /// it must stay exactly as written.
    /// </summary>
    public const string JobId = "JobIdentificationNumber";
    public const string LineNo = "LineNumber";
    public const string ReelNo = "ReelNumber";
    public const string NumberOfAuxTracesPerEnsemble = "NumberOfAuxillaryTracesPerEnsemble";
    public const string SampleInterval = "SampleInterval";
    public const string NumberOfDataTracesPerEnsemble = "DataTracesPerEnsemble";
    public const string SamplesPerTrace = "SamplesPerTrace";
    public const string DataSampleFormatCode = "DataSampleFormatCode";
    public const string EnsembleFold = "EnsembleFold";
    public const string TraceSortingCode = "TraceSortingCode";
    public const string VerticalSumCode = "VerticalSumCode";
    public const string SweepFrequencyAtStart = "SweepFrequencyStart";
    public const string SweepFrequencyAtEnd = "SweepFrequencyEnd";
    public const string SweepLength = "SweepLength";
    public const string SweepTypeCode = "SweepTypeCode";
    public const string TraceNumberSweepChannel = "TraceNumberSweepChannel";
    public const string SweepTraceTaperLengthAtStart = "SweepTraceTaperLengthStart";
    public const string SweepTraceTaperLengthAtEnd = "SweepTraceTaperLengthEnd";
    public const string TaperType = "TaperType";
    public const string CorrelatedDataTraces = "CorrelatedDataTraces";
    public const string BinaryGainRecovered = "BinaryGainRecovered";
    /// <summary>
    /// This has the same value as SweepTraceTaperLengthAtStart, so both constants name one key and
    /// either can be used.
    /// </summary>
    public const string SweepTraceTaperLengthStart = "SweepTraceTaperLengthStart";
    public const string AmplitudeRecoveryMethod = "AmplitudeRecoveryMethod";
    public const string MeasurementSystem = "MeasurementSystem";
    public const string ImpulseSignalPolarity = "ImpulseSignalPolarity";
    public const string VibratoryPolarityCode = "VibratorPolarityCode";
    public const string SEGYFormatRevisionNumber = "SEGYFormatRevisionNumber";
    public const string FixedLengthTraceFlag = "FixedLengthTraceFlag";
    /// <summary>
    /// Because each value is const, it is copied into calling code when that code compiles, so
    /// changing a string also means rebuilding those callers.
    /// </summary>
    public const string ExtendedHeadersCount = "ExtendedTextHeaderRecords";
}
