/*
 * Holds a seismic line's metadata and statistics as one object of settable properties. It covers
 * trace and sample counts, shot-point and sample ranges, histogram, mean and standard deviation,
 * extent and geometry as JSON nodes, raster width and height, and pixel type.
 */
using System;
using System.Text.Json;
using System.Data.Common;

namespace Cyvelio
{
    public class SeismicLineInfo
    {
        public String Name { get; set; }
        public String URL { get; set; }
        public double DelayRecTime { get; set; }
        public double NoOfSamplesPerTrace { get; set; }
        public String SeismicZDomain { get; set; }
        public long NumberOfTraces { get; set; }
        public double SpMin { get; set; }
        public double SpMax { get; set; }
        public double SpStep { get; set; }
        public double SampleMin { get; set; }
        public double SampleMax { get; set; }
        /// <summary>
        /// The no-data marker is held as text rather than as a number.
        /// </summary>
        public String nodatavalue { get; set; }

        public System.Text.Json.Nodes.JsonArray histogram { get; set; }

        public double mean { get; set; }
        public double stdDev { get; set; }
        public bool dataFound { get; set; }
        public System.Text.Json.Nodes.JsonObject extent { get; set;}
        public System.Text.Json.Nodes.JsonObject geometry { get; set; }

        public long width { get; set; }
        public long height { get; set; }

        /// <summary>
        /// System.Text.Json serializes public properties by default but not public fields, so this
        /// value appears in output only through hasstatistics.
        /// </summary>
        public bool hasstatistics_;
        public bool hasstatistics { get 
                                    { 
                                      return hasstatistics_;
                                    } 
                                    set {
                                        hasstatistics_ = value;
                                    }
                           }

        public String pixeltype { get; set; }
    }
}
