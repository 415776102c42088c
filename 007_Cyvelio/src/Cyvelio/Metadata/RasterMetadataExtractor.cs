/*
 * Supplies metadata for raster layers. Any RasterLayer is accepted, and the record is built
 * without reading anything from the layer.
 */
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Core;
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using OpenCV = OpenCvSharp.Cv2;
using System;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Core.Data;

namespace Cyvelio.Metadata
{
    [System.CLSCompliant(false)]
    public class RasterMetadataExtractor : IMetadataExtractor
    {
        public bool CanExtract(Layer layer) =>
            layer is RasterLayer;

        /// <summary>
        /// The Z unit is always left as unknown because no raster property is inspected.
        /// </summary>
        public DatasetMetadata Extract(Layer layer) =>
            new RasterMetadata()
            {
                Unit = ZUnit.unknown
            };
    }
}
