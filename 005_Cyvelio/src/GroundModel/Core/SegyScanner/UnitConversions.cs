/*
 * Converts vertical values between units through a single base value: time units are reduced to
 * seconds and length units to meters, then scaled to the target unit.
 */
using System;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    public static class UnitConversions
    {
        /// <summary>
        /// For example, 1500 MS goes to 1.5 through ToBase, and FromBase then turns it into
        /// 1,500,000 US.
        /// </summary>
        public static double ConvertFromTo(double value, VerticalUnit from, VerticalUnit to)
        {
            return FromBase(ToBase(value, from), to);
        }

        /// <summary>
        /// Returns a new array of the same length and leaves the input unchanged; an empty input
        /// gives an empty result.
        /// </summary>
        public static double[] ConvertFromTo(double[] values, VerticalUnit from, VerticalUnit to)
        {
            var result = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
                result[i] = ConvertFromTo(values[i], from, to);
            return result;
        }

        /// <summary>
        /// An unlisted enum value throws ArgumentOutOfRangeException; Kilofeet multiplies by 304.8,
        /// the number of meters in a thousand feet.
        /// </summary>
        public static double ToBase(double value, VerticalUnit from) => from switch
        {
            VerticalUnit.S => value,
            VerticalUnit.MS => value / 1_000.0,
            VerticalUnit.US => value / 1_000_000.0,
            VerticalUnit.NS => value / 1_000_000_000.0,
            VerticalUnit.PS => value / 1_000_000_000_000.0,
            VerticalUnit.M => value,
            VerticalUnit.CM => value / 100.0,
            VerticalUnit.MM => value / 1_000.0,
            VerticalUnit.Kiloseconds => value * 1_000.0,
            VerticalUnit.Kilometers => value * 1_000.0,
            VerticalUnit.Feet => value * Ma.METERS_PER_FOOT,
            VerticalUnit.Kilofeet => value * 304.8,
            _ => throw new ArgumentOutOfRangeException(nameof(from), from, null),
        };

        /// <summary>
        /// Each arm inverts the matching ToBase arm, so converting a unit to itself returns the
        /// value, up to rounding.
        /// </summary>
        public static double FromBase(double baseValue, VerticalUnit to) => to switch
        {
            VerticalUnit.S => baseValue,
            VerticalUnit.MS => baseValue * 1_000.0,
            VerticalUnit.US => baseValue * 1_000_000.0,
            VerticalUnit.NS => baseValue * 1_000_000_000.0,
            VerticalUnit.PS => baseValue * 1_000_000_000_000.0,
            VerticalUnit.M => baseValue,
            VerticalUnit.CM => baseValue * 100.0,
            VerticalUnit.MM => baseValue * 1_000.0,
            VerticalUnit.Kiloseconds => baseValue / 1_000.0,
            VerticalUnit.Kilometers => baseValue / 1_000.0,
            VerticalUnit.Feet => baseValue / Ma.METERS_PER_FOOT,
            VerticalUnit.Kilofeet => baseValue / 304.8,
            _ => throw new ArgumentOutOfRangeException(nameof(to), to, null),
        };
    }
}
