using System;
using System.Windows;
using System.Windows.Controls;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Picks a folder searched for AGS files and the coordinate system (by WKID) their coordinates
    /// are in. A plain view built in code.
    /// </summary>
    public class BrowseAGSFolderDialog : ProWindow
    {
        private readonly TextBlock folder_ = new TextBlock();
        private readonly TextBox wkid_ = new TextBox();

        public BrowseAGSFolderDialog()
        {
            Title = "Add a folder of AGS files";
            SizeToContent = SizeToContent.WidthAndHeight;
            Button browse = new Button() { Content = "Folder..." };
            browse.Click += (s, e) =>
            {
                Microsoft.Win32.OpenFolderDialog dialog = new Microsoft.Win32.OpenFolderDialog();
                if (dialog.ShowDialog() != true) return;
                FileName = dialog.FolderName;
                folder_.Text = FileName;
            };
            Content = Layout(browse, folder_, wkid_, () =>
            {
                SREF = SpatialReferenceOf(wkid_.Text);
                if (!string.IsNullOrEmpty(FileName) && SREF != null) DialogResult = true;
            });
        }

        public string FileName { get; private set; }

        public SpatialReference SREF { get; private set; }

        /// <summary>
        /// The browse button and its choice, the WKID box and the OK and Cancel buttons.
        /// </summary>
        internal static StackPanel Layout(Button browse, TextBlock chosen, TextBox wkid, Action ok)
        {
            Button okButton = new Button() { Content = "OK", IsDefault = true };
            okButton.Click += (s, e) => ok();
            Button cancel = new Button() { Content = "Cancel", IsCancel = true };
            StackPanel buttons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancel);
            StackPanel panel = new StackPanel() { Margin = new Thickness(10) };
            panel.Children.Add(browse);
            panel.Children.Add(chosen);
            panel.Children.Add(new TextBlock() { Text = "Coordinate system (WKID)" });
            panel.Children.Add(wkid);
            panel.Children.Add(buttons);
            return panel;
        }

        /// <summary>
        /// Null when the text is not a WKID the geometry engine knows.
        /// </summary>
        internal static SpatialReference SpatialReferenceOf(string wkid)
        {
            if (!int.TryParse(wkid, out int id)) return null;
            try
            {
                return SpatialReferenceBuilder.CreateSpatialReference(id);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
