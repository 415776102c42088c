/*
 * Collects the choices for one AGS import, then hands them back through read-only properties once
 * the dialog has closed. The constructor sets each control's starting value from the caller's
 * hints: the suggested prefix, the multi-file flag, the elevation probe and the file's own sign
 * rule. Import closes the dialog with a true result only after BrowseDatabase has set
 * SelectedDatabaseItem, so a true DialogResult comes with a geodatabase. The combo boxes'
 * positions are the results: the sign box's index is cast to Z_SIGN_OP, and the missing-XY box's
 * index is returned as a plain number.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Asks for the settings of an AGS import: the target file geodatabase, the table prefix,
    /// whether several files are merged, the sign rule of the elevation column and what to do
    /// with boreholes without coordinates. A plain view built in code.
    /// </summary>
    public class AGSImportSettingsWindow : ProWindow
    {
        private readonly TextBox prefixBox_ = new TextBox();
        private readonly TextBlock databaseText_ = new TextBlock();
        private readonly CheckBox mergeBox_ = new CheckBox() { Content = "Merge the files into one set of tables" };
        /// <summary>
        /// Position n in Z_SIGN_OP_NAMES is taken as the Z_SIGN_OP whose value is n, both for the
        /// starting index below and in ChosenZSignOp, so the name list and the enum must stay in
        /// the same order.
        /// </summary>
        private readonly ComboBox signBox_ = new ComboBox() { ItemsSource = AGSLocationCoordinates.Z_SIGN_OP_NAMES };
        private readonly ComboBox missingXYBox_ = new ComboBox()
        {
            ItemsSource = new[] { "Cancel the import", "Set X, Y to zero", "Skip the borehole and its rows" },
            SelectedIndex = 0
        };

        /// <summary>
        /// The sign rule starts at the file's own, or at Flip when the elevation values suggest it.
        /// </summary>
        public AGSImportSettingsWindow(AGSLocationCoordinates.Z_COLUMN zColumn, string suggestedPrefix, bool isMulti,
            LocaElevationProbeResult probe, AGSLocationCoordinates.Z_SIGN_OP zSignOp)
        {
            Title = "AGS import";
            SizeToContent = SizeToContent.WidthAndHeight;
            prefixBox_.Text = suggestedPrefix;
            mergeBox_.IsChecked = isMulti;
            mergeBox_.Visibility = isMulti ? Visibility.Visible : Visibility.Collapsed;
            // When DefaultFlip finds that the probe points that way, FLIP is preselected whatever
            // zSignOp the file gives; otherwise the file's own rule is preselected.
            signBox_.SelectedIndex = (int)(AgsElevationSignPrompt.DefaultFlip(probe) ? AGSLocationCoordinates.Z_SIGN_OP.FLIP : zSignOp);
            // Without an elevation column there is nothing to sign, so the box is still shown but
            // cannot be changed.
            signBox_.IsEnabled = zColumn != AGSLocationCoordinates.Z_COLUMN.NOT_FOUND;

            Button browse = new Button() { Content = "Geodatabase..." };
            browse.Click += (s, e) => BrowseDatabase();
            Button ok = new Button() { Content = "Import", IsDefault = true };
            // Pressing Import before a geodatabase is chosen does nothing, and the dialog stays
            // open.
            ok.Click += (s, e) => { if (SelectedDatabaseItem != null) DialogResult = true; };
            Button cancel = new Button() { Content = "Cancel", IsCancel = true };

            StackPanel panel = new StackPanel() { Margin = new Thickness(10) };
            panel.Children.Add(browse);
            panel.Children.Add(databaseText_);
            panel.Children.Add(new TextBlock() { Text = "Table prefix" });
            panel.Children.Add(prefixBox_);
            panel.Children.Add(mergeBox_);
            // The probe's explanation is added only when ShouldShow says so; the sign box below is
            // always added.
            if (AgsElevationSignPrompt.ShouldShow(probe))
            {
                panel.Children.Add(new TextBlock() { Text = AgsElevationSignPrompt.Header(probe), TextWrapping = TextWrapping.Wrap, MaxWidth = 400 });
            }
            panel.Children.Add(new TextBlock() { Text = "Elevation sign" });
            panel.Children.Add(signBox_);
            panel.Children.Add(new TextBlock() { Text = "Boreholes without X, Y coordinates" });
            panel.Children.Add(missingXYBox_);
            StackPanel buttons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            Content = panel;
        }

        public Item SelectedDatabaseItem { get; private set; }

        public string TablePrefix => prefixBox_.Text;

        public bool IsMergeMode => mergeBox_.IsChecked == true;

        public AGSLocationCoordinates.Z_SIGN_OP ChosenZSignOp => (AGSLocationCoordinates.Z_SIGN_OP)signBox_.SelectedIndex;

        /// <summary>
        /// 0 cancels the import, 1 sets X and Y to zero, 2 skips the borehole.
        /// </summary>
        public int MissingXYCoordsRule => missingXYBox_.SelectedIndex;

        private void BrowseDatabase()
        {
            OpenItemDialog dialog = new OpenItemDialog()
            {
                Title = "Target file geodatabase",
                MultiSelect = false,
                BrowseFilter = new BrowseProjectFilter("esri_browseDialogFilters_geodatabases_file")
            };
            // A cancelled picker keeps the previous choice and its text.
            if (dialog.ShowDialog() != true) return;
            // The picker allows only one item. If it returns none, the choice becomes null, the
            // text is emptied and Import is blocked again.
            SelectedDatabaseItem = dialog.Items.FirstOrDefault();
            databaseText_.Text = SelectedDatabaseItem?.Path ?? string.Empty;
        }
    }
}
