/*
 * Starts a SEG-Y import by creating a polyline feature class with Z and M values in a file
 * geodatabase. The standard 2D entry point passes fixed settings into the general import method.
 */
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core.Geoprocessing;


using System;

namespace Cyvelio
{
    class ImportSEGY
    {



        public static void ImportSEGYFileStandard2D(String filename)
        {
            // The standard 2D preset uses dimension 2, EBCDIC text encoding and big-endian byte
            // order.
            ImportSEGYFile(filename, 2, SEGYReader.CharacterEncoding.EBCDIC, SEGYReader.Endian.BIG);
        }

        /// <summary>
        /// Because this is async void, callers cannot await it, and an exception thrown after the
        /// await is not returned to them.
        /// </summary>
        public async static void ImportSEGYFile(String filename_, int dimension, SEGYReader.CharacterEncoding encoding, SEGYReader.Endian endian)
        {

            String filename = @"C:\data\databases\scratch.gdb";
            String Name = "seismics_test";
            EnumFeatureClassType type = EnumFeatureClassType.POLYLINE;
            bool hasM = true;
            bool hasZ = true;

            // WKID 4326 is the WGS 84 geographic coordinate system.
            SpatialReference spatialreference = SpatialReferenceBuilder.CreateSpatialReference(4326);
            await FeatureClassUtils.CreateFeatureClass(filename, Name, type, hasZ,  hasM,  spatialreference); 

        }


    }
}
