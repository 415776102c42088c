using ArcGIS.Core.Geometry;
using System.Text.Json.Nodes;

namespace Cyvelio
{
    /// <summary>
    /// This is a flat metadata record for one seismic dataset. Most geometry fields are nullable
    /// because a dataset may not have them.
    /// </summary>
    public class SeismicInfo
    {
        /// <summary>
        /// These constants are the values storageType is expected to hold. getVerticalOffsets and
        /// the other metadata readers compare their type argument against the literal "OpenVDS".
        /// </summary>
        public const string storageTypeOpenVDS = "OpenVDS";
        public const string storageTypeOpenZGY = "ZGY";
        public const string storageTypeRaster = "Raster";


        public string Name { get; set; }
        public string URL { get; set; }
        public double DelayRecTime { get; set; }
        public int NoOfSamplesPerTrace { get; set; }
        public string SeismicZDomain { get; set; }
        /// <summary>
        /// This is a long because a volume's trace count can exceed the int range.
        /// </summary>
        public long NumberOfTraces { get; set; }
        /// <summary>
        /// For vaps
        /// </summary>
        public double ? SpMin { get; set; }
        /// <summary>
        /// For vaps
        /// </summary>
        public double? SpMax { get; set; }
        /// <summary>
        /// For vaps
        /// </summary>
        public double? SpStep { get; set; }
        /// <summary>
        /// GDB Project path, for example C://test.gdb/ 
        /// </summary>
        public string ProjectPath { get; set; }

        /// <summary>
        /// The original coordinate reference system of the seismic file
        /// </summary>
        public string originalCRS { get; set; }

        /// <summary>
        /// The minimum inline of the seismic file.
        /// </summary>
        public long? inlineMin { get; set; }

        /// <summary>
        /// The maximum inline of the seismic file.
        /// </summary>
        public long? inlineMax { get; set; }

        /// <summary>
        /// The step size of the inline of the seismic file.
        /// </summary>
        public long? inlineStep { get; set; }
        /// <summary>
        /// The number of inline steps in the seismic file.
        /// </summary>
        public long? inlineCount { get; set; }

        /// <summary>
        /// The minimum crossline of the seismic file.
        /// </summary>
        public long? crosslineMin { get; set; }

        /// <summary>
        /// The maximum crossline of the seismic file.
        /// </summary>
        public long? crosslineMax { get; set; }

        /// <summary>
        /// The step size of the crossline of the seismic file.
        /// </summary>
        public long? crosslineStep { get; set; }
        /// <summary>
        /// The number of crossline steps in the seismic file.
        /// </summary>
        public long? crosslineCount { get; set; }

        /// <summary>
        /// The minimum time of the seismic file.
        /// </summary>
        public double? timesliceMin { get; set; }

        /// <summary>
        /// The maximum time of the seismic file.
        /// </summary>
        public double? timesliceMax { get; set; }

        /// <summary>
        /// The step size of the timeslice of the seismic file.
        /// </summary>
        public double? timesliceStep { get; set; }
        /// <summary>
        /// The number of timeslice steps in the seismic file.
        /// </summary>
        public long? timesliceCount { get; set; }

        /// <summary>
        /// Column origin for lines and grids.
        /// </summary>
        public double? originX { get; set; }

        /// <summary>
        /// Row origin for lines and grids.
        /// </summary>
        public double? originY { get; set; }

        /// <summary>
        /// X coordinate of the end of the first inline.
        /// </summary>
        public double? endFirstInlineX { get; set; }

        /// <summary>
        /// Y coordinate of the end of the first inline.
        /// </summary>
        public double? endFirstInlineY { get; set; }

        /// <summary>
        /// X coordinate of the end of the first crossline.
        /// </summary>
        public double? endFirstCrosslineX { get; set; }

        /// <summary>
        /// Y coordinate of the end of the first crossline.
        /// </summary>
        public double? endFirstCrosslineY { get; set; }

        /// <summary>
        /// SampleMin and SampleMax are doubles here, while the readers take integer sample indices.
        /// </summary>
        public double SampleMin { get; set; }
        public double SampleMax { get; set; }
        /// <summary>
        /// returned as false if there is no header file information.
        /// </summary>
        public bool hasstatistics_;
        /// <summary>
        /// The no-data value is kept as a string, so the consumer parses it according to pixeltype.
        /// </summary>
        public string? nodatavalue { get; set; }
        public JsonArray? histogram { get; set; }
        public double mean { get; set; }
        public double stdDev { get; set; }
        public bool dataFound { get; set; }
        public JsonObject? extent { get; set; }
        public JsonObject? geometry { get; set; }
        public long width { get; set; }
        public long height { get; set; }
        public long depth { get; set; }
        /// <summary>
        /// The property wraps the public field hasstatistics_, so writes through either one are
        /// seen by both.
        /// </summary>
        public bool hasstatistics { get => hasstatistics_; set => hasstatistics_ = value; }
        public string? pixeltype { get; set; }
        /// <summary>
        /// maxLod is null when no level-of-detail information is known.
        /// </summary>
        public long? maxLod { get; set; }
        /// <summary>
        /// "OpenVDS" , "ZGY" , "Raster"
        /// </summary>
        public string storageType { get; set; }
    }
}
