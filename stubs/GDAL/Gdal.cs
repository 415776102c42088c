// Stand-in for the GDAL C# bindings: the Gdal entry points, handed on to libgdal.
using System.Runtime.InteropServices;

namespace OSGeo.GDAL
{
    public static class Gdal
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GDALProgressFuncDelegate(double complete, IntPtr message, IntPtr data);

        public static void AllRegister() => Native.GDALAllRegister();

        public static void SetConfigOption(string key, string value) => Native.CPLSetConfigOption(key, value);

        /// <summary>Returns null when libgdal cannot open the file.</summary>
        public static Dataset Open(string utf8_path, Access eAccess)
        {
            var handle = Native.GDALOpen(utf8_path, eAccess);
            return handle == IntPtr.Zero ? null : new Dataset(handle);
        }

        /// <summary>Returns null when no driver has that short name.</summary>
        public static Driver GetDriverByName(string name)
        {
            var handle = Native.GDALGetDriverByName(name);
            return handle == IntPtr.Zero ? null : new Driver(handle);
        }
    }
}
