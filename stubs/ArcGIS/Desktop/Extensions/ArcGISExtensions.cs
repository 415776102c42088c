// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Extensions): extension methods the add-in
// calls on collections and strings.
using System.Collections.Generic;
using System.Linq;

namespace ArcGIS.Desktop.Extensions
{
    public static class ArcGISExtensions
    {
        /// <summary>True for null or for a sequence without elements (a string without characters).</summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();
    }
}
