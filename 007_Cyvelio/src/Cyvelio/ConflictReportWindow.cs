using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ArcGIS.Desktop.Framework.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Lists why files cannot be merged: groups whose HEADING, UNIT or TYPE rows differ, and
    /// LOCA_IDs found more than once. A plain view built in code.
    /// </summary>
    public class ConflictReportWindow : ProWindow
    {
        private readonly TextBox report_ = new TextBox() { IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        public ConflictReportWindow()
        {
            Title = "AGS merge conflicts";
            Width = 700;
            Height = 400;
            Content = report_;
        }

        public void Show(PrecheckResult precheck)
        {
            List<string> lines = new List<string>();
            foreach (SchemaConflict c in precheck.SchemaConflicts)
            {
                lines.Add($"Group {c.GroupName}: the {c.RowKind} rows differ");
                lines.Add($"  {c.FileA}: {c.RowA}");
                lines.Add($"  {c.FileB}: {c.RowB}");
            }
            foreach (DuplicateLocaConflict d in precheck.DuplicateLocas)
            {
                lines.Add($"LOCA_ID {d.LocaId} is in {string.Join(", ", d.Files)}");
            }
            report_.Text = string.Join('\n', lines);
            Show();
        }
    }
}
