// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Editing.EditOperation): a set of edits run
// as one operation. A callback that aborts, or throws, undoes what the operation wrote to the
// datasets it named, and the operation fails with the abort message.
using ArcGIS.Core.Data;

namespace ArcGIS.Desktop.Editing
{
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
        public string ProgressMessage { get; set; }
        public bool ShowModalMessageAfterFailure { get; set; }
        public string ErrorMessage { get; private set; }
        public bool IsEmpty => _callbacks.Count == 0;

        public void Callback(Action<IEditContext> action, params Dataset[] datasets) => _callbacks.Add((action, datasets));

        public bool Execute()
        {
            var tables = _callbacks.SelectMany(c => c.Datasets).OfType<Table>().Select(t => t.StoreTable).Distinct().ToList();
            var saved = tables.Select(t => { lock (t.Rows) return (Table: t, Rows: t.Rows.ToList(), t.NextOid); }).ToList();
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
    }
}
