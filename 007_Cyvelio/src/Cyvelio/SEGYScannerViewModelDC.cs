/*
 * Converts between time units by delegating to SEGYScanner.SampleToZ, and between water depth and
 * two-way travel time. The depth/time conversions use the water sound velocity fixed in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio
{
    public class SEGYScannerViewModelDC
    {

        private double SoundVelocityInWater;

        public SEGYScannerViewModelDC( double sound_velocity_in_water ) 
        {
            SoundVelocityInWater = sound_velocity_in_water;
        }

        public double FromSeconds(double seconds, SEGYScanner.SampleToZ.Unit unit)
        {
            return SEGYScanner.SampleToZ.ConvertFromTo( seconds, SEGYScanner.SampleToZ.Unit.S, unit);
        }

        public double ToSeconds(double time, SEGYScanner.SampleToZ.Unit unit)
        {
            return ConvertFromTo(time, unit, SEGYScanner.SampleToZ.Unit.S );
        }

        public double ConvertFromTo(double t, SEGYScanner.SampleToZ.Unit inUnit, SEGYScanner.SampleToZ.Unit outUnit)
        {
            return SEGYScanner.SampleToZ.ConvertFromTo(t, inUnit, outUnit);
        }
    

        /// <summary>
        /// Two-way time is 2*depth/velocity, e.g. 750 m at 1500 m/s gives 1 s; Abs makes -750 give
        /// 1 s as well.
        /// </summary>
        public double Depth2TWT(double depth_m)
        {
            return Math.Abs(2*depth_m / SoundVelocityInWater);
        }

        public IEnumerable<double> Depth2TWT(IEnumerable<double> depth_m)
        {
            // Evaluated eagerly into a list, so every depth is converted when this is called.
            return depth_m.Select(d => Depth2TWT(d)).ToList();
        }

        public double TWT2Depth(double twt)
        {
            return TWT2Depth(twt, SoundVelocityInWater);
        }

        /// <summary>
        /// Inverse of the depth formula without the Abs, e.g. 1 s at 1500 m/s gives 750 m.
        /// </summary>
        public static double TWT2Depth(double twt, double soundVelInWater_M_S)
        {
            return twt * soundVelInWater_M_S / 2;
        }
    }
}
