/*
 * Plain data holders for raster sampling. Point3D carries a sampled value in z at an x,y position,
 * and Point2D carries an optional spatial reference string. GetSamplesResult holds ResultLocation
 * entries, each pairing an input point index with its value.
 */
using System.Collections.Generic;

namespace Cyvelio
{
    public class Point3D
    {
        public double x;
        public double y;
        public double z;

        public Point3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Point2D
    {
        public double x;
        public double y;
        public string?  spatialReference;

        public Point2D(double x, double y, string? sref)
        {
            this.x = x;
            this.y = y;
            this.spatialReference = sref;
        }
    }

    public class ResultLocation
    {
        public double value { get; set; }
        public int locationId { get; set; }
    }

    public class GetSamplesResult
    {
        /// <summary>
        /// The samples property reads and writes this same list.
        /// </summary>
        public List<ResultLocation> samples_;

        public List<ResultLocation> samples
        {
            get { return samples_; }
            set { samples_ = value; }
        }

        /// <summary>
        /// Starts with an empty list, so callers can add samples without a null check.
        /// </summary>
        public GetSamplesResult()
        {
            samples_ = new List<ResultLocation>();
        }
    }
}
