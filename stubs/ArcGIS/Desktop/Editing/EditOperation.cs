// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Editing.EditOperation, RowToken): edits
// are queued by Create, Modify, Delete and Callback and carried out together by Execute; a failing
// edit stops the rest and leaves its message in ErrorMessage. A callback that aborts, or throws,
// undoes what the operation wrote to the datasets it named.
using System.Collections.Generic;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Editing
{
    public sealed class RowToken
    {
        internal RowToken() { }

        /// <summary>The new row's object id, known once the operation has executed.</summary>
        public long? ObjectID { get; internal set; }
    }

    public sealed class EditOperation
    {
        public interface IEditContext
        {
            void Abort(string message);
        }

        private sealed class EditContext : IEditContext
        {
            public string AbortMessage { get; private set; }
            public void Abort(string message) => AbortMessage = message ?? "";
        }

        private readonly List<(Action<IEditContext> Action, Dataset[] Datasets)> _callbacks = new();

        public string Name { get; set; }
        public bool SelectNewFeatures { get; set; } = true;
        public string ProgressMessage { get; set; }
        public bool ShowModalMessageAfterFailure { get; set; }
        public string ErrorMessage { get; private set; } = string.Empty;
        public bool IsEmpty => _callbacks.Count == 0;

        public void Callback(Action<IEditContext> action, params Dataset[] datasets) => _callbacks.Add((action, datasets));

        public RowToken Create(Table table, Dictionary<string, object> values)
        {
            var token = new RowToken();
            Queue(() => token.ObjectID = Insert(table, null, values));
            return token;
        }

        public RowToken Create(MapMember mapMember, Geometry geometry, Dictionary<string, object> values = null)
        {
            var token = new RowToken();
            Queue(() =>
            {
                var (layer, fc) = LayerData(mapMember);
                token.ObjectID = Insert(fc, geometry, values);
                if (SelectNewFeatures)
                    layer.Select(new QueryFilter { ObjectIDs = new[] { token.ObjectID.Value } }, SelectionCombinationMethod.Add);
            });
            return token;
        }

        public void Modify(Row row, Dictionary<string, object> values)
        {
            Queue(() =>
            {
                SetValues(row, values);
                row.Store();
            });
        }

        public void Modify(MapMember mapMember, long objectId, Geometry geometry, Dictionary<string, object> values = null)
        {
            Queue(() =>
            {
                var row = FindRow(mapMember, objectId);
                if (geometry != null && row is Feature feature)
                    feature.SetShape(ToTable(geometry, feature.GetTable()));
                SetValues(row, values);
                row.Store();
            });
        }

        public void Delete(MapMember mapMember, long objectId)
        {
            Queue(() =>
            {
                ((BasicFeatureLayer)mapMember).GetTable().DeleteRows(new QueryFilter { ObjectIDs = new[] { objectId } });
            });
        }

        /// <summary>Carries out the queued edits; false when there were none or one failed.</summary>
        public bool Execute()
        {
            // This stub runs on any thread and keeps no undo history, unlike ArcGIS Pro, where
            // Execute must be called on the main CIM thread and a successful operation lands on
            // the undo stack.
            if (_callbacks.Count == 0)
            {
                ErrorMessage = "Edit operation is empty.";
                return false;
            }
            // Only tables passed to Callback are saved for restoring; the queued Create, Modify
            // and Delete edits name none, so their writes stay when a later edit fails, unlike
            // ArcGIS Pro, where a failed operation applies none of its edits.
            var tables = _callbacks.SelectMany(c => c.Datasets).OfType<Table>().Select(t => t.StoreTable).Distinct().ToList();
            var saved = tables.Select(t => { lock (t.Rows) return (Table: t, Rows: t.Rows.ToList(), t.NextOid); }).ToList();
            try
            {
                foreach (var (action, _) in _callbacks)
                {
                    var context = new EditContext();
                    try
                    {
                        action(context);
                    }
                    catch (Exception ex)
                    {
                        context.Abort(ex.Message);
                    }
                    if (context.AbortMessage != null)
                    {
                        foreach (var s in saved)
                        {
                            lock (s.Table.Rows)
                            {
                                s.Table.Rows.Clear();
                                foreach (var kv in s.Rows) s.Table.Rows[kv.Key] = kv.Value;
                                s.Table.NextOid = s.NextOid;
                            }
                        }
                        ErrorMessage = context.AbortMessage;
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                _callbacks.Clear();
            }
        }

        /// <summary>An edit of Create, Modify or Delete: it names no dataset to restore.</summary>
        private void Queue(Action edit) => _callbacks.Add((_ => edit(), Array.Empty<Dataset>()));

        private static long Insert(Table table, Geometry geometry, Dictionary<string, object> values)
        {
            using var buffer = table.CreateRowBuffer();
            foreach (var kv in values ?? new Dictionary<string, object>())
            {
                int i = buffer.FindField(kv.Key);
                if (i < 0)
                    throw new ArgumentException($"{kv.Key} is not a field of {table.GetName()}.");
                buffer[i] = kv.Value is Geometry g && table is FeatureClass fc ? ToTable(g, fc) : kv.Value;
            }
            if (geometry != null && table is FeatureClass featureClass)
                buffer[featureClass.GetDefinition().GetShapeField()] = ToTable(geometry, featureClass);
            return table.CreateRow(buffer).GetObjectID();
        }

        private static void SetValues(Row row, Dictionary<string, object> values)
        {
            foreach (var kv in values ?? new Dictionary<string, object>())
            {
                if (kv.Value is Geometry g && row is Feature f)
                    f.SetShape(ToTable(g, f.GetTable()));
                else
                    row[kv.Key] = kv.Value;
            }
        }

        /// <summary>The feature layer the edit names and its feature class.</summary>
        private static (BasicFeatureLayer Layer, FeatureClass Data) LayerData(MapMember mapMember)
        {
            var layer = mapMember as BasicFeatureLayer ?? throw new ArgumentException($"{mapMember.Name} is not a feature layer.");
            return (layer, layer.OpenFeatureClass() ?? throw new InvalidOperationException($"The data source of layer {layer.Name} is missing."));
        }

        private static Row FindRow(MapMember mapMember, long objectId)
        {
            var (layer, table) = LayerData(mapMember);
            using var cursor = table.Search(new QueryFilter { ObjectIDs = new[] { objectId } });
            return cursor.MoveNext() ? cursor.Current : throw new ArgumentException($"{layer.Name} has no feature {objectId}.");
        }

        /// <summary>A geometry in another spatial reference is projected into the feature class's.</summary>
        private static Geometry ToTable(Geometry geometry, FeatureClass fc)
        {
            var sr = fc.GetDefinition().GetSpatialReference();
            return geometry?.SpatialReference != null && sr != null && !geometry.SpatialReference.IsEqual(sr)
                ? GeometryEngine.Instance.Project(geometry, sr)
                : geometry;
        }
    }
}
