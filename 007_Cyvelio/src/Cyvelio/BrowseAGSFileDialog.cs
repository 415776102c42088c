/*
 * Lets the user pick one or more AGS files and type a WKID, using BrowseAGSFolderDialog's layout
 * and WKID parsing. OK closes the dialog only when at least one file is picked and the WKID builds
 * a spatial reference, so Filenames and SREF are both set after a true DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Picks AGS files and the coordinate system (by WKID) their coordinates are in. A plain view
    /// built in code.
    /// </summary>
    public class BrowseAGSFileDialog : ProWindow
    {
        private readonly TextBlock files_ = new TextBlock();
        private readonly TextBox wkid_ = new TextBox();

        public BrowseAGSFileDialog()
        {
            Title = "Add AGS files";
            SizeToContent = SizeToContent.WidthAndHeight;
            Button browse = new Button() { Content = "Files..." };
            browse.Click += (s, e) =>
            {
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog()
                {
                    Filter = "AGS files (*.ags)|*.ags|All files (*.*)|*.*",
                    Multiselect = true
                };
                if (dialog.ShowDialog() != true) return;
                // A cancelled picker keeps the earlier list; a new pick replaces that list rather
                // than adding to it.
                Filenames = dialog.FileNames;
                files_.Text = string.Join('\n', Filenames);
            };
            Content = BrowseAGSFolderDialog.Layout(browse, files_, wkid_, () =>
            {
                // SREF is rebuilt on every OK click, so a WKID that fails to parse leaves SREF
                // null and the dialog open.
                SREF = BrowseAGSFolderDialog.SpatialReferenceOf(wkid_.Text);
                if (Filenames.Length > 0 && SREF != null) DialogResult = true;
            });
        }

        public string[] Filenames { get; private set; } = new string[0];

        public SpatialReference SREF { get; private set; }
    }
}
