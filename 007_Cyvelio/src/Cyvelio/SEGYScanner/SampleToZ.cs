/*
 * Maps trace sample indices to time or depth values, and back, using a sample interval and the
 * unit that interval is in. Unit conversion goes through a base value, which is seconds for time
 * units and metres for depth units: ToBase divides into the base, BaseTo multiplies out of it, and
 * ConvertFromTo chains the two. FromSample and ToSample wrap that conversion around a multiply or
 * divide by the interval, so the interval and its unit, set by the constructor or the setters,
 * must describe the same thing.
 */
using System.Linq;


namespace Cyvelio.SEGYScanner
{
    public class SampleToZ
    {
        /// <summary>
        /// Length of one sample, held in sampleIntervalTimeUnit rather than in seconds.
        /// </summary>
        private double sampleInterval;
        private Unit sampleIntervalTimeUnit = Unit.MS;

        public enum SeismicZDomain
        {
            Depth,
            Time
        };

        /// <summary>
        /// M, CM and MM are the depth units, and every other member counts as time, as Domain
        /// decides.
        /// </summary>
        public enum Unit
        {
            S,
            MS,
            US,
            NS,
            PS,
            M,
            CM,
            MM
        };

        public SampleToZ(double sampleInterval_, Unit unit)
        {
            sampleInterval = sampleInterval_;
            sampleIntervalTimeUnit = unit;
        }

        public static SeismicZDomain Domain(Unit unit)
        {
            switch (unit)
            {
                case Unit.M:
                    return SeismicZDomain.Depth;
                case Unit.CM:
                    return SeismicZDomain.Depth;
                case Unit.MM:
                    return SeismicZDomain.Depth;
                default:
                    return SeismicZDomain.Time;

            }
        }

        public SeismicZDomain Domain()
        {
            return Domain(sampleIntervalTimeUnit);
        }

        public void SetSampleInterval(double si)
        {
            sampleInterval = si;
        }

        public void SetSampleIntervalUnit(Unit timeUnit_)
        {
            sampleIntervalTimeUnit = timeUnit_;
        }

        /// <summary>
        /// Result is in seconds: with a 4 ms interval, sample 250 gives 1000 ms, which ToBase turns
        /// into 1.
        /// </summary>
        public double SampleToUnit(int s)
        {
            return FromSample(s, Unit.S);
        }

        /// <summary>
        /// The product s * sampleInterval is still in the interval's own unit, and ConvertFromTo
        /// then moves it into tu.
        /// </summary>
        public double FromSample(int s, Unit tu)
        {
            var sampleTimeS = s * sampleInterval;
            var t = ConvertFromTo(sampleTimeS, sampleIntervalTimeUnit, tu);
            return t;
        }

        /// <summary>
        /// Returns a fractional sample position, so 0.5 s against a 4 ms interval becomes 500 ms
        /// and then 125. A zero interval gives Infinity or NaN from the double division instead of
        /// an exception.
        /// </summary>
        public double ToSample(double time_, Unit tu)
        {
            var recordingTimeSS = ConvertFromTo(time_, tu, sampleIntervalTimeUnit);
            var sample = recordingTimeSS / sampleInterval;
            return sample;
        }

        /// <summary>
        /// Takes the input as already being in the interval's unit, so only the division is left to
        /// do.
        /// </summary>
        public double ToSample(double time_)
        {
            return ToSample(time_, sampleIntervalTimeUnit);
        }

        public static double ConvertFromTo(double t, Unit inUnit, Unit outUnit)
        {
            var base_val = ToBase(t, inUnit);

            return BaseTo(base_val, outUnit);//convert that into outUnit.

        }

        /// <summary>
        /// Converts each element on its own into a new array and leaves the input array as it was.
        /// </summary>
        public static double[] ConvertFromTo(double[] t, Unit inUnit, Unit outUnit)
        {
            return t.Select(a => ConvertFromTo(a, inUnit, outUnit)).ToArray();
        }
        /// <summary>
        /// Scales a base value out to the target unit, so a base of 0.25 s becomes 250 for MS.
        /// </summary>
        public static double BaseTo(double from_base_, Unit target_unit)
        {
            switch (target_unit)
            {
                case Unit.S:
                    return from_base_;
                case Unit.MS:
                    return from_base_ * 1000;
                case Unit.US:
                    return from_base_ * 1000000.0;
                case Unit.NS:
                    return from_base_ * 1e9;
                case Unit.PS:
                    return from_base_ * 1e12;
                case Unit.M:
                    return 1 * from_base_;
                case Unit.CM:
                    return 100 * from_base_;
                case Unit.MM:
                    return 1000 * from_base_;
                // Reached only for values cast into Unit that are not named members, and these
                // come out as 0.
                default:
                    return 0;
            }


        }

        /// <summary>
        /// Inverse of BaseTo: 250 MS becomes 0.25 s and 150 CM becomes 1.5 m.
        /// </summary>
        public static double ToBase(double from_value_, Unit from_unit)
        {
            switch (from_unit)
            {
                case Unit.S:
                    return from_value_;
                case Unit.MS:
                    return from_value_ / 1000;

                case Unit.US:
                    return from_value_ / 1000000.0;

                case Unit.NS:
                    return from_value_ / 1e9;

                case Unit.PS:
                    return from_value_ / 1e12;

                case Unit.M:
                    return 1 * from_value_;

                case Unit.CM:
                    return from_value_ / 100 * 1;

                case Unit.MM:
                    return from_value_ / 1000 * 1;

                // As in BaseTo, an unnamed Unit value converts to 0.
                default:
                    return 0;
            }
        }
    }


}
