// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.DefinitionQuery): a named where
// clause that limits the features a layer shows.
namespace ArcGIS.Desktop.Mapping
{
    public sealed class DefinitionQuery
    {
        public string Name { get; set; } = string.Empty;
        public string WhereClause { get; set; } = string.Empty;
    }
}
