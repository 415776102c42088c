// Shared by the GDAL and NetCDF stand-ins (compiled into each): finds a native library that Debian
// ships only under its versioned name (libgdal.so.32, libnetcdf.so.19), which the default probing
// does not try.
using System.Reflection;
using System.Runtime.InteropServices;

internal static class VersionedNativeLibrary
{
    /// <summary>Resolves the DllImport name lib of the assembly's P/Invoke declarations to lib&lt;lib&gt;.so*.</summary>
    internal static void Register(Assembly assembly, string lib)
    {
        NativeLibrary.SetDllImportResolver(assembly, (name, asm, path) => name == lib ? Resolve(lib, asm, path) : IntPtr.Zero);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (NativeLibrary.TryLoad(name, assembly, path, out var handle)) return handle;
        foreach (var dir in new[] { "/usr/lib/x86_64-linux-gnu", "/usr/lib/aarch64-linux-gnu", "/usr/lib64", "/usr/lib", "/usr/local/lib" })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.GetFiles(dir, $"lib{name}.so*").OrderBy(f => f.Length))
                if (NativeLibrary.TryLoad(file, out handle)) return handle;
        }
        return IntPtr.Zero;
    }
}
