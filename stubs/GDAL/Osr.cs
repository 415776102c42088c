// Stand-in for the GDAL C# bindings (OSGeo.OSR): the PROJ search path, handed on to libgdal's
// OSRSetPROJSearchPaths.
using OSGeo.GDAL;

namespace OSGeo.OSR
{
    public static class Osr
    {
        public static void SetPROJSearchPath(string utf8_path)
        {
            // The add-in names its share\proj folder the Windows way; libgdal gets it with this
            // platform's separator.
            var list = Native.StringList(new[] { utf8_path.Replace('\\', Path.DirectorySeparatorChar) });
            try
            {
                Native.OSRSetPROJSearchPaths(list);
            }
            finally
            {
                Native.FreeStringList(list);
            }
        }
    }
}
