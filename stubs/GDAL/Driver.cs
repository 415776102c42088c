// Stand-in for the GDAL C# bindings: a format driver, handed on to libgdal's GDALCreate and
// GDALCreateCopy.
using System.Runtime.InteropServices;

namespace OSGeo.GDAL
{
    public class Driver
    {
        private readonly IntPtr _handle;

        internal Driver(IntPtr handle)
        {
            _handle = handle;
        }

        /// <summary>Returns null when libgdal cannot create the file.</summary>
        public Dataset Create(string utf8_path, int xsize, int ysize, int bands, DataType eType, string[] options)
        {
            var list = Native.StringList(options);
            try
            {
                var handle = Native.GDALCreate(_handle, utf8_path, xsize, ysize, bands, eType, list);
                return handle == IntPtr.Zero ? null : new Dataset(handle);
            }
            finally
            {
                Native.FreeStringList(list);
            }
        }

        /// <summary>Returns null when libgdal cannot write the copy.</summary>
        public Dataset CreateCopy(string utf8_path, Dataset src, int strict, string[] options, Gdal.GDALProgressFuncDelegate callback, string callback_data)
        {
            var list = Native.StringList(options);
            var data = callback_data == null ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(callback_data);
            try
            {
                var handle = Native.GDALCreateCopy(_handle, utf8_path, src.Handle, strict, list, callback, data);
                GC.KeepAlive(callback);
                return handle == IntPtr.Zero ? null : new Dataset(handle);
            }
            finally
            {
                Native.FreeStringList(list);
                Marshal.FreeCoTaskMem(data);
            }
        }
    }
}
