// Stand-in for the Scientific DataSet library's NetCDF provider: the P/Invoke declarations into
// libnetcdf's C API that DataSet.Commit hands the file writing on to.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Research.Science.Data
{
    internal static class NetCdfNative
    {
        private const string Lib = "netcdf";

        internal const int NC_GLOBAL = -1;
        internal const int NC_CLOBBER = 0x0000;
        internal const int NC_64BIT_OFFSET = 0x0200;
        internal const int NC_BYTE = 1, NC_SHORT = 3, NC_INT = 4, NC_FLOAT = 5, NC_DOUBLE = 6;

        // Debian ships libnetcdf only under its versioned name (VersionedNativeLibrary.cs).
        [ModuleInitializer]
        internal static void RegisterResolver() => VersionedNativeLibrary.Register(typeof(NetCdfNative).Assembly, Lib);

        [DllImport(Lib)] internal static extern int nc_create([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int cmode, out int ncid);
        [DllImport(Lib)] internal static extern int nc_def_dim(int ncid, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nuint len, out int dimid);
        [DllImport(Lib)] internal static extern int nc_def_var(int ncid, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int xtype, int ndims, int[] dimids, out int varid);
        [DllImport(Lib)] internal static extern int nc_put_att_text(int ncid, int varid, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nuint len, byte[] value);
        [DllImport(Lib)] internal static extern int nc_put_att(int ncid, int varid, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int xtype, nuint len, IntPtr value);
        [DllImport(Lib)] internal static extern int nc_enddef(int ncid);
        [DllImport(Lib)] internal static extern int nc_put_vara(int ncid, int varid, nuint[] start, nuint[] count, IntPtr data);
        [DllImport(Lib)] internal static extern int nc_close(int ncid);
        [DllImport(Lib)] internal static extern IntPtr nc_strerror(int status);

        /// <summary>Throws with libnetcdf's message when a call did not return NC_NOERR.</summary>
        internal static void Check(int status, string what)
        {
            if (status != 0)
                throw new IOException($"NetCDF {what} failed: {Marshal.PtrToStringUTF8(nc_strerror(status))}");
        }

        /// <summary>
        /// Only these five types map here and any other throws, whereas the Scientific DataSet
        /// library's NetCDF provider also takes strings and other types.
        /// </summary>
        internal static int TypeOf(Type type)
        {
            if (type == typeof(double)) return NC_DOUBLE;
            if (type == typeof(float)) return NC_FLOAT;
            if (type == typeof(int)) return NC_INT;
            if (type == typeof(short)) return NC_SHORT;
            if (type == typeof(sbyte)) return NC_BYTE;
            throw new NotSupportedException($"Type {type} is not supported by the NetCDF provider.");
        }
    }
}
