// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.BasicFeatureLayer): a layer over
// a feature class, with a definition query and a selection of object ids.
using System.Collections.Generic;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Desktop.Mapping
{
    public enum SelectionCombinationMethod { New, Add, Subtract, And, XOR }

    public abstract class BasicFeatureLayer : Layer
    {
        private readonly SortedSet<long> _selection = new SortedSet<long>();

        /// <summary>The feature class of the data source; null when it cannot be opened.</summary>
        internal FeatureClass OpenFeatureClass() => LayerFactory.OpenDataset(DataSource) as FeatureClass;

        public override ConnectionStatus ConnectionStatus =>
            OpenFeatureClass() == null ? ConnectionStatus.Broken : ConnectionStatus.Valid;

        /// <summary>The query that limits the features the layer shows; null for none.</summary>
        public DefinitionQuery ActiveDefinitionQuery { get; set; }

        public string DefinitionQuery => ActiveDefinitionQuery?.WhereClause ?? string.Empty;

        public Table GetTable() => OpenFeatureClass();

        public esriGeometryType ShapeType => OpenFeatureClass()?.GetDefinition().GetShapeType() switch
        {
            GeometryType.Point => esriGeometryType.esriGeometryPoint,
            GeometryType.Multipoint => esriGeometryType.esriGeometryMultipoint,
            GeometryType.Polyline => esriGeometryType.esriGeometryPolyline,
            GeometryType.Polygon => esriGeometryType.esriGeometryPolygon,
            GeometryType.Multipatch => esriGeometryType.esriGeometryMultiPatch,
            GeometryType.Envelope => esriGeometryType.esriGeometryEnvelope,
            _ => esriGeometryType.esriGeometryNull,
        };

        /// <summary>The features the layer shows: the filter ANDed with the definition query.</summary>
        public RowCursor Search(QueryFilter queryFilter = null)
        {
            // The stub runs on any thread. ArcGIS Pro is different: there, Search, Select,
            // GetSelection and ClearSelection must be called on the QueuedTask worker, and a call
            // from another thread throws CalledOnWrongThreadException.
            var fc = OpenFeatureClass() ?? throw new InvalidOperationException($"The data source of layer {Name} is missing.");
            return fc.Search(WithDefinitionQuery(queryFilter));
        }

        internal QueryFilter WithDefinitionQuery(QueryFilter filter)
        {
            var definitionQuery = DefinitionQuery;
            if (string.IsNullOrEmpty(definitionQuery))
                return filter;
            var where = string.IsNullOrEmpty(filter?.WhereClause) ? definitionQuery : $"({filter.WhereClause}) AND ({definitionQuery})";
            if (filter is SpatialQueryFilter sf)
                return new SpatialQueryFilter { WhereClause = where, SubFields = sf.SubFields, ObjectIDs = sf.ObjectIDs, OutputSpatialReference = sf.OutputSpatialReference, FilterGeometry = sf.FilterGeometry, SpatialRelationship = sf.SpatialRelationship };
            return new QueryFilter { WhereClause = where, SubFields = filter?.SubFields ?? "*", ObjectIDs = filter?.ObjectIDs, OutputSpatialReference = filter?.OutputSpatialReference };
        }

        public long SelectionCount
        {
            get { lock (_selection) return _selection.Count; }
        }

        public Selection GetSelection()
        {
            lock (_selection)
                return new Selection(OpenFeatureClass(), _selection.ToList());
        }

        /// <summary>Selects the features the filter finds among those the layer shows.</summary>
        public Selection Select(QueryFilter queryFilter = null, SelectionCombinationMethod method = SelectionCombinationMethod.New)
        {
            var found = new List<long>();
            using (var cursor = Search(queryFilter))
            {
                while (cursor.MoveNext())
                    found.Add(cursor.Current.GetObjectID());
            }
            lock (_selection)
            {
                switch (method)
                {
                    case SelectionCombinationMethod.New: _selection.Clear(); _selection.UnionWith(found); break;
                    case SelectionCombinationMethod.Add: _selection.UnionWith(found); break;
                    case SelectionCombinationMethod.Subtract: _selection.ExceptWith(found); break;
                    case SelectionCombinationMethod.And: _selection.IntersectWith(found); break;
                    case SelectionCombinationMethod.XOR: _selection.SymmetricExceptWith(found); break;
                }
            }
            return GetSelection();
        }

        public void ClearSelection()
        {
            lock (_selection)
                _selection.Clear();
        }
    }
}
