using System;
using System.Globalization;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    /// <summary>
    /// Vertical axis metadata for a seismic cube: how the sample index maps to a real-world depth or time value.
    /// This value type carries none of the cube identity, so it can travel
    /// with any seismic data and be combined with a separate spatial grid model.
    ///
    /// <para>
    /// Conventions:
    /// <list type="bullet">
    /// <item><description>Sample index <c>0</c> corresponds to the cube's vertical origin (depth 0 or time 0).</description></item>
    /// <item><description>Sample index increases as depth increases (or as two-way travel time increases).</description></item>
    /// <item><description><see cref="SampleInterval"/> may be zero or negative to signal "absent/invalid" in
    /// SEG-Y headers where field content is unreliable; callers must validate before
    /// dividing by it or looking up samples.</description></item>
    /// </list>
    /// </para>
    ///
    /// Unit semantics: <see cref="SampleInterval"/> is in <see cref="Unit"/>. To get the depth or
    /// time in a different unit of the same domain (e.g. time samples in ms, but I want seconds),
    /// use <see cref="ZAtSample(int, VerticalUnit)"/>. Cross-domain conversions, depth↔time, are
    /// handled by <see cref="TimeDepthConverter"/> instead, since they need a velocity.
    /// </summary>
    public readonly record struct VerticalAxis
    {
        /// <summary>
        /// Domain is stored apart from Unit and is never checked against Unit.Domain(), so the two
        /// can disagree.
        /// </summary>
        public SeismicZDomain Domain { get; init; }
        /// <summary>
        /// Applies to SampleInterval and to every z passed in or returned without an explicit unit.
        /// </summary>
        public VerticalUnit Unit { get; init; }

        /// <summary>Distance between consecutive samples, in <see cref="Unit"/>.
        /// May be zero or negative when the original header value was malformed;
        /// such a value passed through verbatim rather than being silently floored to a positive number.</summary>
        public double SampleInterval { get; init; }

        /// <summary>
        /// sampleInterval is kept as given, including zero or negative values. Example: a time axis
        /// in MS with interval 4 puts sample 250 at 1000 ms, ZAtSample(250, S) gives 1, and
        /// SampleAtZ(1000) gives 250. NearestSampleAtZ turns 2.5 into 3 and -2.5 into -3. With a
        /// zero interval, SampleAtZ returns ±infinity, or NaN for z = 0.
        /// </summary>
        public VerticalAxis(SeismicZDomain domain, VerticalUnit unit, double sampleInterval)
        {
            Domain = domain;
            Unit = unit;
            SampleInterval = sampleInterval;
        }

        /// <summary>Real-world depth or time at a given sample index, in this axis' native unit.</summary>
        public double ZAtSample(int sampleIndex) => sampleIndex * SampleInterval;

        /// <summary>Same as <see cref="ZAtSample(int)"/>, but the result expressed in
        /// <paramref name="targetUnit"/>. Caller is responsible for the domain matching
        /// <see cref="Unit"/>'s domain.</summary>
        public double ZAtSample(int sampleIndex, VerticalUnit targetUnit)
            => UnitConversions.ConvertFromTo(ZAtSample(sampleIndex), Unit, targetUnit);

        /// <summary>Fractional sample index for a depth or time, given in this axis' native unit.
        /// Negative when <paramref name="z"/> precedes the cube's first sample;
        /// not meaningful when <see cref="SampleInterval"/> is zero/negative (caller should validate first).</summary>
        public double SampleAtZ(double z) => z / SampleInterval;

        /// <summary>Same as <see cref="SampleAtZ(double)"/>, but <paramref name="z"/> is
        /// expressed in <paramref name="sourceUnit"/> rather than the axis' own unit.</summary>
        public double SampleAtZ(double z, VerticalUnit sourceUnit)
            => SampleAtZ(UnitConversions.ConvertFromTo(z, sourceUnit, Unit));

        /// <summary>Round-half-away-from-zero nearest sample index. Use
        /// <see cref="SampleAtZ(double)"/> with your own rounding when other conventions are needed
        /// (floor for inclusive intervals, ceil for exclusive end pointers, etc.).</summary>
        public int NearestSampleAtZ(double z) => (int)Math.Round(SampleAtZ(z), MidpointRounding.AwayFromZero);

        /// <summary>Render <paramref name="z"/> with its unit's display suffix
        /// (e.g. "250 ms", "150.5 m"). The numeric portion uses
        /// <c>InvariantCulture.ToString()</c> with no thousands separator.</summary>
        public string FormatWithUnit(double z) => $"{z.ToString(CultureInfo.InvariantCulture)} {UnitSuffix(Unit)}";

        /// <summary>
        /// Units not listed get an empty suffix, which leaves a trailing space after the number.
        /// </summary>
        private static string UnitSuffix(VerticalUnit u) => u switch
        {
            VerticalUnit.S  => "s",
            VerticalUnit.MS => "ms",
            VerticalUnit.US => "µs",
            VerticalUnit.NS => "ns",
            VerticalUnit.PS => "ps",
            VerticalUnit.M  => "m",
            VerticalUnit.CM => "cm",
            VerticalUnit.MM => "mm",
            _ => ""
        };
    }

    /// <summary>
    /// The last arm sends any value outside the listed units to Time, so only M, CM, MM, kilometres,
    /// feet and kilofeet map to Depth.
    /// </summary>
    public static class VerticalUnitExtensions
    {
        /// <summary>Returns the <see cref="SeismicZDomain"/> that <paramref name="unit"/> belongs to.
        /// Meters, centimeters, millimeters, kilometers, feet and kilofeet are depth; every other unit maps to time.</summary>
        public static SeismicZDomain Domain(this VerticalUnit unit) => unit switch
        {
            _ when unit == VerticalUnit.S || unit == VerticalUnit.MS
                || unit == VerticalUnit.US || unit == VerticalUnit.NS
                || unit == VerticalUnit.PS => SeismicZDomain.Time,

            _ when unit == VerticalUnit.M || unit == VerticalUnit.CM
                || unit == VerticalUnit.MM || unit == VerticalUnit.Kilometers
                || unit == VerticalUnit.Feet || unit == VerticalUnit.Kilofeet => SeismicZDomain.Depth,

            _ => SeismicZDomain.Time
        };
    }
}
