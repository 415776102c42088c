/*
 * Builds a named color-table entry whose constructor fetches the OpenCV lookup table for the given
 * LUT name, passes an index image through it, and converts the result into a WPF BitmapSource
 * exposed as Icon.
 */
using System.Buffers;
using System.Data.Common;
using System.Runtime.CompilerServices;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Cyvelio.OpenCVUtilities;


namespace Cyvelio
{
    public class ColorTableItem{
        private Mat m;
        private System.Windows.Media.Imaging.BitmapSource bitmapsource;
        private OpenCVLUT.LUTName lutname;
        public ColorTableItem(string name, Cyvelio.OpenCVUtilities.OpenCVLUT.LUTName lut_name){
            Name =  name;
            lutname = lut_name;
            Mat lut_mat = Cyvelio.OpenCVUtilities.OpenCVLUT.GetLUT(lut_name);
            Mat colorbar =  Cyvelio.OpenCVUtilities.OpenCVLUT.Create256Index(12);
            // LUT replaces each pixel value with the lut_mat entry at that value, turning the
            // index image into a color bar.
            colorbar = colorbar.LUT(lut_mat);
            m = colorbar;
            // The conversion happens once here, so Icon returns this same BitmapSource on every
            // call.
            bitmapsource = m.ToBitmapSource();
        }

        public string Name {get;set;}
        public OpenCVLUT.LUTName LUTName{get{
            return lutname;
        }}
        public System.Windows.Media.Imaging.BitmapSource Icon {get{return bitmapsource;}}
    
    }
}
