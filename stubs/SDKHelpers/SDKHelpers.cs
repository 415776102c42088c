// Stand-in for the SDK community samples' Renderer.Helpers.SDKHelpers: the field a feature layer
// labels its features with.
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;

namespace Renderer.Helpers
{
    public static class SDKHelpers
    {
        /// <summary>
        /// The layer's display field: the first text field whose name holds "name", else the
        /// first text field, else the object id field. Null when the layer has no data source.
        /// Runs on the host's worker thread (QueuedTask).
        /// </summary>
        public static string GetDisplayField(FeatureLayer featureLayer)
        {
            var definition = featureLayer.GetFeatureClass()?.GetDefinition();
            if (definition == null)
                return null;
            var textFields = definition.GetFields().Where(f => f.FieldType == FieldType.String).ToList();
            return textFields.FirstOrDefault(f => f.Name.Contains("name", StringComparison.OrdinalIgnoreCase))?.Name
                ?? textFields.FirstOrDefault()?.Name
                ?? definition.GetObjectIDField();
        }
    }
}
