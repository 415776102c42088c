// Stand-in for the GDAL C# bindings (OSGeo.OSR): the PROJ search path, handed on to libgdal's
// OSRSetPROJSearchPaths.
using OSGeo.GDAL;

namespace OSGeo.OSR
{
    public static class Osr
    {
        public static void SetPROJSearchPath(string utf8_path)
        {
            var list = Native.StringList(new[] { utf8_path });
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
