// Stand-in for the GDAL C# bindings: the P/Invoke declarations into libgdal's C API that the
// stand-in classes hand their work on to.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OSGeo.GDAL
{
    internal static class Native
    {
        private const string Lib = "gdal";

        // Debian ships libgdal only under its versioned name (VersionedNativeLibrary.cs).
        [ModuleInitializer]
        internal static void RegisterResolver() => VersionedNativeLibrary.Register(typeof(Native).Assembly, Lib);

        [DllImport(Lib)] internal static extern void GDALAllRegister();
        [DllImport(Lib)] internal static extern void CPLSetConfigOption([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string? value);
        [DllImport(Lib)] internal static extern IntPtr GDALOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string path, Access access);
        [DllImport(Lib)] internal static extern IntPtr GDALGetDriverByName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Lib)] internal static extern IntPtr GDALCreate(IntPtr driver, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int xSize, int ySize, int bands, DataType type, IntPtr options);
        [DllImport(Lib)] internal static extern IntPtr GDALCreateCopy(IntPtr driver, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, IntPtr source, int strict, IntPtr options, Gdal.GDALProgressFuncDelegate? progress, IntPtr progressData);
        [DllImport(Lib)] internal static extern void GDALClose(IntPtr dataset);
        [DllImport(Lib)] internal static extern void GDALFlushCache(IntPtr dataset);
        [DllImport(Lib)] internal static extern int GDALGetRasterXSize(IntPtr dataset);
        [DllImport(Lib)] internal static extern int GDALGetRasterYSize(IntPtr dataset);
        [DllImport(Lib)] internal static extern int GDALGetRasterCount(IntPtr dataset);
        [DllImport(Lib)] internal static extern IntPtr GDALGetRasterBand(IntPtr dataset, int band);
        [DllImport(Lib)] internal static extern CPLErr GDALSetGeoTransform(IntPtr dataset, double[] transform);
        [DllImport(Lib)] internal static extern CPLErr GDALSetProjection(IntPtr dataset, [MarshalAs(UnmanagedType.LPUTF8Str)] string wkt);
        [DllImport(Lib)] internal static extern DataType GDALGetRasterDataType(IntPtr band);
        [DllImport(Lib)] internal static extern CPLErr GDALSetRasterNoDataValue(IntPtr band, double value);
        [DllImport(Lib)] internal static extern CPLErr GDALFlushRasterCache(IntPtr band);
        [DllImport(Lib)] internal static extern CPLErr GDALRasterIO(IntPtr band, int rwFlag, int xOff, int yOff, int xSize, int ySize, IntPtr buffer, int bufXSize, int bufYSize, DataType bufType, int pixelSpace, int lineSpace);
        [DllImport(Lib)] internal static extern CPLErr GDALGetRasterStatistics(IntPtr band, int approxOk, int force, out double min, out double max, out double mean, out double stdDev);
        [DllImport(Lib)] internal static extern void OSRSetPROJSearchPaths(IntPtr paths);
        [DllImport(Lib)] internal static extern CPLErr GDALGetGeoTransform(IntPtr dataset, [Out] double[] transform);
        [DllImport(Lib)] internal static extern IntPtr GDALGetProjectionRef(IntPtr dataset);
        [DllImport(Lib)] internal static extern double GDALGetRasterNoDataValue(IntPtr band, out int hasValue);

        /// <summary>A NULL-terminated array of UTF-8 strings (a CSL list) for the C API; free it with FreeStringList.</summary>
        internal static IntPtr StringList(string[]? items)
        {
            if (items == null) return IntPtr.Zero;
            var list = Marshal.AllocHGlobal(IntPtr.Size * (items.Length + 1));
            for (int i = 0; i < items.Length; i++)
                Marshal.WriteIntPtr(list, i * IntPtr.Size, Marshal.StringToCoTaskMemUTF8(items[i]));
            Marshal.WriteIntPtr(list, items.Length * IntPtr.Size, IntPtr.Zero);
            return list;
        }

        internal static void FreeStringList(IntPtr list)
        {
            if (list == IntPtr.Zero) return;
            for (int i = 0; ; i++)
            {
                var item = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                if (item == IntPtr.Zero) break;
                Marshal.FreeCoTaskMem(item);
            }
            Marshal.FreeHGlobal(list);
        }
    }
}
