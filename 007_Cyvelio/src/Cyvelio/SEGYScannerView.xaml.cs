/*
 * Code-behind for a WPF panel that inspects SEG-Y files inside ArcGIS Pro, passing nearly every
 * user action to the SEGYScannerViewModel held in DataContext. File browsing, encoding radio
 * buttons, trace navigation buttons and grid selection all update the model's current trace or
 * settings, then refresh the trace header tables and keep the grid selection in step. "View in
 * map" reads trace coordinates or a volume outline from the model and draws them on a graphics
 * layer named after the file; that work runs inside QueuedTask.Run behind a progress dialog. Trace
 * headers can be copied as TSV or exported as CSV, either for the rows currently loaded or for the
 * whole file in 10,000-trace chunks that the user can cancel.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data.UtilityNetwork.Trace;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Internal.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.KeyboardShortcuts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Cyvelio.GroundModel.Core.Ground.SquareGroundModel;
using Cyvelio.GroundModel.Core.SegyScanner;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Cyvelio.OpenCVUtilities;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for SEGYScannerView.xaml
    /// </summary>
    public partial class SEGYScannerView : UserControl
    {
        public SEGYScannerView()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
            DrawCompleteEvent.Subscribe(OnDrawComplete, false);
            XCoordinateCombo.SelectedIndex = 2;
            YCoordinateCombo.SelectedIndex = 2;
        }

        private void OnDrawComplete(MapViewEventArgs obj)
        {
            var mapView = obj.MapView;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var model = DataContext;
        }
        /// <summary>
        /// Shows a file dialog owned by the main window and returns the chosen paths. Cancelling
        /// returns an empty array rather than null, so callers only need to check the count. The
        /// first filter entry combines SEG-Y and VDS extensions, so it is the filter selected when
        /// the dialog opens.
        /// </summary>
        public static string[] BrowseSEGY(bool multiselect)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.DefaultExt = ".sgy";
            openFileDialog.Filter = "Seismic files (*.sgy;*.segy;*.seg;*.vds)|*.sgy;*.segy;*.seg;*.vds|"
                                  + "SEG-Y files (*.sgy;*.segy;*.seg)|*.sgy;*.segy;*.seg|"
                                  + "VDS files (*.vds)|*.vds|"
                                  + "All files (*.*)|*.*";
            openFileDialog.Multiselect = multiselect;
            bool? result = openFileDialog.ShowDialog(Application.Current.MainWindow);
            if (result == true)
            {
                string[] SEGYFiles = openFileDialog.FileNames;
                return (SEGYFiles);
            }
            else
            {
                return Array.Empty<string>();
            }
        }
        /// <summary>
        /// Only the first selected path is used. The previous file is closed before the new name is
        /// set. The radio buttons are then set from whatever encoding the model holds for the new
        /// file. Setting IsChecked raises the Checked handlers below, which write that same
        /// encoding back to the model.
        /// </summary>
        private void Button_Click_BrowseSEGY(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            if (model == null) return;

            string[] files = BrowseSEGY(false);
            if (files.Count() == 0) return;

            string foundSEGY = files[0];

            model.CloseFile();
            model.SetSEGYFilename(foundSEGY);
            EncodingButtonEBCDIC.IsChecked = model.TextualEncoding == SEGYReader.CharacterEncoding.EBCDIC;
            EncodingButtonASCII.IsChecked = model.TextualEncoding == SEGYReader.CharacterEncoding.ASCII;
        }
        /// <summary>
        /// The Checked event also fires when IsChecked is set from code, such as after a file is
        /// browsed. The IsChecked test limits the handler to the button that became checked.
        /// </summary>
        private void EncodingButtonEBCDIC_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext == null) return;
            var radioButton = sender as RadioButton;
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            if (radioButton.IsChecked == true)
            {
                model.TextualEncoding = SEGYReader.CharacterEncoding.EBCDIC;
            }
        }
        /// <summary>
        /// Mirrors the EBCDIC handler: only the button that has just become checked pushes its
        /// encoding into the model.
        /// </summary>
        private void EncodingButtonASCII_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext == null) return;
            var radioButton = sender as RadioButton;
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            if (radioButton.IsChecked == true)
            {
                model.TextualEncoding = SEGYReader.CharacterEncoding.ASCII;
            }
        }
        /// <summary>
        /// Checking and unchecking the scalar box only toggles ApplyScalars. Nothing is redrawn
        /// here.
        /// </summary>
        private void ApplyScalars_CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.ApplyScalars = true;
        }
        private void ApplyScalars_CheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.ApplyScalars = false;
        }
        /// <summary>
        /// Every navigation handler follows the same order: move the model's current trace, rebuild
        /// the header tables, then select and scroll. ScrollToCurrentTrace looks up CurrentTrace in
        /// TraceHeaders with First(), which throws when no row matches. The tables must therefore
        /// be rebuilt first, so that they contain the new trace.
        /// </summary>
        private void Trace_GotoFirst_Click(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.GotoFirstTrace();
            model.updateTraceHeaderTables();
            ScrollToCurrentTrace();
        }
        private void Trace_GotoPrevious_Click(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.PreviousTraceStep();
            model.updateTraceHeaderTables();
            ScrollToCurrentTrace();
        }
        private void Trace_GotoNext_Click(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.NextTraceStep();
            model.updateTraceHeaderTables();
            ScrollToCurrentTrace();
        }
        private void Trace_GotoLast_Click(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.GotoLastTrace();
            model.updateTraceHeaderTables();
            ScrollToCurrentTrace();
        }
        /// <summary>
        /// The fast steps use the same move, rebuild and scroll sequence. The step size lives in
        /// the model.
        /// </summary>
        private void Trace_FastForward_Click(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.FastForwardTraceStep();
            model.updateTraceHeaderTables();
            ScrollToCurrentTrace();
        }
        private void Trace_FastBackward_Click(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.FastBackwardTraceStep();
            model.updateTraceHeaderTables();
            ScrollToCurrentTrace();
        }
        /// <summary>
        /// The tables are refreshed once, when the drag ends, rather than on every value change
        /// while dragging. Unlike the buttons, this path does not scroll the grid.
        /// </summary>
        private void TraceSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.updateTraceHeaderTables();
        }

        /// <summary>
        /// Runs once for each property column the DataGrid generates. TraceNr is always shown,
        /// under the header "Trace #". Any other column is matched by name against the Field of the
        /// model's TraceHeaderColumns. A match is dropped when its View flag is false and otherwise
        /// takes the FormattedField as its header. A generated column with no match keeps its
        /// generated header and stays visible.
        /// </summary>
        private void TraceTable_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            string strCol = e.Column.Header.ToString();
            if (strCol == "TraceNr")
            {
                e.Column.Header = "Trace #";
                return;
            }

            var model = DataContext as SEGYScannerViewModel;
            var traceColumns = model.TraceHeaderColumns;
            int found_index = -1;
            for (int i =0;i < traceColumns.Count; i++)
            {
                if (traceColumns[i].Field == strCol)
                {
                    found_index = i;
                    break;
                }
            }
            if (found_index != -1)
            {
                var found_column = traceColumns[found_index];
                bool shouldShow = found_column.View;
                e.Cancel = (!shouldShow);
                if (shouldShow)
                {
                    string newfield = SEGYScannerViewModel.SplitCamelCase((e.Column.Header).ToString());
                    newfield = found_column.FormattedField;
                    e.Column.Header = newfield;
                }
            }
        }
        /// <summary>
        /// Searches the flattened layer list, so layers inside group layers are found too. When
        /// several layers share the name, the first one wins. A missing layer is created, and
        /// creation must run on the main CIM thread, so this is only called from inside
        /// QueuedTask.Run. Because an existing layer is reused, repeated plots of the same file
        /// accumulate graphics in one layer.
        /// </summary>
        private GraphicsLayer GetCreateLayer(string name, Map map)
        {
            GraphicsLayer gl = map.GetLayersAsFlattenedList().OfType<GraphicsLayer>()
                   .Where(l => l.Name == name)
                   .FirstOrDefault();
            if (gl == null)
            {//create a new one - it must execute on the MCT
                var graphicsLayerCreationParams = new GraphicsLayerCreationParams()
                {
                    Name = name
                };
                gl = LayerFactory.Instance.CreateLayer<GraphicsLayer>(
                   graphicsLayerCreationParams, map);
            }
            return(gl);
        }

        /// <summary>
        /// Turns a path into the layer name, for example "survey.sgy" becomes "survey". Two files
        /// with the same base name in different folders therefore share one graphics layer.
        /// </summary>
        static string FilenameToLayerName(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }
        /// <summary>
        /// Collects the radio-button and combo choices on the UI thread, then builds the geometry
        /// and graphics inside QueuedTask.Run. The model's CurrentTrace is 1-based, while
        /// coordinate reads take 0-based indexes, so trace 1 becomes index 0. Non-Map map types
        /// return before the progress dialog is shown. Otherwise TraceXYViewingEnabled stays false
        /// until the finally block, whether the task succeeds or throws.
        /// </summary>
        private async void ViewInMap_Button_Click(object sender, RoutedEventArgs e)
        {
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            long trace = model.CurrentTrace - 1;
            SpatialReference spatial_ref = model.SpatialRef;
            int x_pos = model.MapViewXPos;
            int y_pos = model.MapViewYPos;
            Map map = model.MapView.Map;
            string map_name = map.Name;
            if (map.MapType != MapType.Map)  //can't view on non-regular maps (local scene, etc)
            {
                return;
            }
            bool view_trace_single = false;
            bool view_trace_all = false;
            bool view_number_of_traces = false;
            bool view_outline = false;
            // The flags are tested in order: the current trace first, then the outline, and any
            // other combination falls through to the range branch. Choosing the current trace
            // forces the geometry text to "Points", because one coordinate cannot form a line.
            if (TraceChoice_ViewCurrent.IsChecked == true)
            {
                view_trace_single = true;
                GeometryCombo.Text = "Points";
            }
            if (TraceChoice_ViewAll.IsChecked == true)
            {
                view_trace_all = true;
            }
            if (TraceChoice_ViewNumberOfTraces.IsChecked == true)
            {
                view_number_of_traces = true;
            }
            if (TraceChoice_ViewOutline.IsChecked == true)
            {
                view_outline = true;
            }

            // Local codes for the two geometry kinds. "Points" is drawn in green; any other combo
            // text counts as lines and is drawn in red.
            int geometry_type_points = 1;
            int geometry_type_lines = 2;
            CIMColor symbol_color = ColorFactory.Instance.GreenRGB;
            int geometry_type = geometry_type_points;
            if (GeometryCombo.Text == "Points")
            {
                geometry_type = geometry_type_points;
                symbol_color = ColorFactory.Instance.GreenRGB;
            }
            else
            {
                geometry_type = geometry_type_lines;
                symbol_color = ColorFactory.Instance.RedRGB;
            }
            var tknProgress = new ArcGIS.Desktop.Framework.Threading.Tasks.ProgressDialog("Reading " + model.SEGYFilename + "...");
            tknProgress.Show();
            model.TraceXYViewingEnabled = false;

            // Layer lookup, symbol construction, graphics and zoom all belong to the ArcGIS main
            // CIM thread, so they stay inside this queued task. Exceptions thrown here surface at
            // the await below.
            var opTask = QueuedTask.Run(() =>
            {
                string layerName = FilenameToLayerName(model.SEGYFilename);
                GraphicsLayer gl = GetCreateLayer(layerName, map);
                CIMPointSymbol pointSymbol = SymbolFactory.Instance.ConstructPointSymbol(
                    symbol_color);
                pointSymbol.SetSize(4);

                bool mapPreviewScalerOverride = model.ApplyMapPreviewScalerOverride;
                double mapPreviewScaler = model.MapPreviewScalerOverride;
                IList<Coordinate2D> coords = new List<Coordinate2D>();
                if (view_trace_single == true)
                {
                    long step_size = 1;
                    // Using the same index as first and last with step 1 asks for exactly one
                    // coordinate, so only coords[0] is used.
                    coords = model.GetCoordinates(trace, trace, step_size, x_pos, y_pos, 
                        mapPreviewScalerOverride, mapPreviewScaler, model.ConvertFromSecondsOfArc,
                        (CoordinateFormat)model.XCoordinateFormatSelector, (CoordinateFormat)model.YCoordinateFormatSelector);
                    MapPoint point_geometry_mp = MapPointBuilder.CreateMapPoint(coords[0], spatial_ref);
                    var pointGraphic_mp = new CIMPointGraphic()
                    {
                        Symbol = pointSymbol.MakeSymbolReference(),
                        Location = point_geometry_mp
                    };
                    gl.AddElement(pointGraphic_mp);
                    gl.ClearSelection();

                    // Zooms to the whole graphics layer, so earlier graphics of the same file are
                    // included in the extent.
                    if ( model.MapView.IsReady)
                    { //if exists, then zoom to the extent of the graphics layer
                        model.MapView.ZoomTo(gl);
                    }
                }
                else if (view_outline == true)
                {
                    // Uses the model's cached 3D volume when one exists. Otherwise it builds one
                    // from the loader and the inline and crossline byte positions, and calls
                    // BuildCache before any outline query. The new volume is not stored back on
                    // the model, so it is built again on each click while the model has none.
                    int outlineMinCount = 71;
                    OpenCvSharp.ContourApproximationModes cam = OpenCvSharp.ContourApproximationModes.ApproxSimple;
                    Seismic3DVolume volume = model.seismic_3d_volume;
                    if (volume == null)
                    {
                        volume = new Seismic3DVolume(model.segyLoader, model.ScanInfoInlineBytePosition, model.ScanInfoCrosslineBytePosition);
                        volume.BuildCache();
                    }
                    // For points the contour keeps every boundary point (ApproxNone). For the
                    // polygon, ApproxSimple collapses straight horizontal, vertical and diagonal
                    // runs to their end points, which gives fewer vertices.
                    if (geometry_type == geometry_type_points)
                    {
                        cam = OpenCvSharp.ContourApproximationModes.ApproxNone;
                        outlineMinCount = 71;
                        coords = volume.GetOutlinePoints(x_pos, y_pos, outlineMinCount, 
                            mapPreviewScalerOverride, mapPreviewScaler, cam,
                            (CoordinateFormat)model.XCoordinateFormatSelector, (CoordinateFormat)model.YCoordinateFormatSelector);
                        Multipoint multi_point = MultipointBuilder.CreateMultipoint(
                            coords, spatial_ref);
                        var multiPointGraphic = new CIMMultipointGraphic()
                        {
                            Symbol = pointSymbol.MakeSymbolReference(),
                            Multipoint = multi_point
                        };
                        gl.AddElement(multiPointGraphic);
                        gl.ClearSelection();

                        if ( model.MapView.IsReady)
                        { //if exists, then zoom to the extent of the graphics layer    
                            model.MapView.ZoomTo(gl);
                        }
                    }
                    else if (geometry_type == geometry_type_lines)
                    { //polygon outline
                        cam = OpenCvSharp.ContourApproximationModes.ApproxSimple;
                        outlineMinCount = 71;
                        // Unlike the point case, the volume builds the Polygon itself and receives
                        // the spatial reference directly.
                        Polygon poly = volume.GetOutlinePolygon(x_pos, y_pos, outlineMinCount, 
                            mapPreviewScalerOverride, mapPreviewScaler, cam, spatial_ref,
                            (CoordinateFormat)model.XCoordinateFormatSelector, (CoordinateFormat)model.YCoordinateFormatSelector);
                        CIMPolygonSymbol polygonSymbol = SymbolFactory.Instance.ConstructPolygonSymbol(
                            symbol_color, SimpleStipplePattern.Null, CIMColor.NoColor());
                        polygonSymbol.SetSize(2);
                        var polygonGraphic = new CIMPolygonGraphic()
                        {
                            Symbol = polygonSymbol.MakeSymbolReference(),
                            Polygon = poly
                        };
                        gl.AddElement(polygonGraphic);
                        gl.ClearSelection();

                        if (model.MapView.IsReady)
                        { //if exists, then zoom to the extent of the graphics layer
                            model.MapView.ZoomTo(gl);
                        }
                    }
                }
                else
                {
                    // Three range modes. "All" walks every trace at the ViewTraceStep stride.
                    // "Number of traces" lets SEGYReader.CalculateStep pick the stride and sets
                    // the end to count × step − 1; for example, a count of 100 with a step of 50
                    // gives an end index of 4999. Otherwise the user's 1-based minimum and maximum
                    // become 0-based, so 1..500 becomes 0..499.
                    long total_num_traces = model.NumberOfTracesInFile;
                    long t1 = 0;
                    long t2 = total_num_traces - 1;
                    long step_size = Convert.ToInt64(model.ViewTraceStep);
                    if (view_trace_all)
                    {
                        trace = 0;
                        t1 = 0;
                        t2 = total_num_traces - 1;
                    }
                    else if (view_number_of_traces == true)
                    {
                        t1 = 0;
                        t2 = total_num_traces - 1;
                        var number_of_traces = Convert.ToInt64(model.ViewTraceCount);
                        step_size = SEGYReader.CalculateStep(t1, t2, number_of_traces);
                        t2 = (number_of_traces * step_size) - 1;
                    }
                    else
                    {
                        t1 = Convert.ToInt64(model.ViewTraceMin) - 1;
                        t2 = Convert.ToInt64(model.ViewTraceMax) - 1;
                    }
                    coords = model.GetCoordinates(t1, t2, step_size, x_pos, y_pos,
                        mapPreviewScalerOverride, mapPreviewScaler, model.ConvertFromSecondsOfArc, 
                        (CoordinateFormat)model.XCoordinateFormatSelector, (CoordinateFormat)model.YCoordinateFormatSelector);
                    // Points become one multipoint graphic. Lines join the coordinates into a
                    // single polyline in the order GetCoordinates returns them.
                    if (geometry_type == geometry_type_points)
                    {
                        Multipoint multi_point = MultipointBuilder.CreateMultipoint(
                            coords, spatial_ref);
                        var multiPointGraphic = new CIMMultipointGraphic()
                        {
                            Symbol = pointSymbol.MakeSymbolReference(),
                            Multipoint = multi_point
                        };
                        gl.AddElement(multiPointGraphic);
                        gl.ClearSelection();

                        if (model.MapView.IsReady)
                        { //if exists, then zoom to the extent of the graphics layer    
                            model.MapView.ZoomTo(gl);
                        }
                    }
                    else //lines
                    {
                        var lineSymbol = SymbolFactory.Instance.ConstructLineSymbol(
                            symbol_color);
                        lineSymbol.SetSize(4);
                        Polyline polyline = PolylineBuilderEx.CreatePolyline(
                            coords, spatial_ref);
                        var lineGraphic = new CIMLineGraphic()
                        {
                            Symbol = lineSymbol.MakeSymbolReference(),
                            Line = polyline
                        };
                        gl.AddElement(lineGraphic);
                        gl.ClearSelection();

                        if (model.MapView.IsReady)
                        { //if exists, then zoom to the extent of the graphics layer    
                            model.MapView.ZoomTo(gl);
                        }
                    }
                }
            
            });
            // Any exception from the queued work is shown in a message box. The finally block
            // hides the progress dialog and re-enables viewing on both success and failure.
            try
            {
                await opTask;
            }
            catch (Exception ex)
            {
                MessageBox.Show("View in map failed: " + ex.Message, "View in map failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                tknProgress.Hide();
                model.TraceXYViewingEnabled = true;
            }
        }

        /// <summary>
        /// Blocks the typed text whenever it contains any non-digit character. For example, "7"
        /// passes but "-" or "." is rejected.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("[^0-9]+");
            var isMatch = regex.IsMatch(e.Text);
            e.Handled = isMatch;
        }
        /// <summary>
        /// The view model decides validity here. Input it finds invalid is marked handled, so it
        /// is blocked.
        /// </summary>
        private void TraceNumberFieldValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            string text = e.Text;
            bool handled = !(DataContext as SEGYScannerViewModel).TraceNumberStringIsValid(text);
            e.Handled = handled;
        }
        /// <summary>
        /// The check applies to each typed fragment in e.Text, not to the whole box content. The
        /// pattern allows an optional sign, digits, the current culture's decimal separator, an
        /// exponent marker and a signed exponent, all optional.
        /// </summary>
        private void DoubleValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            string sep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            var regex = new Regex($"^[\\+\\-]?\\d*{sep}?[Ee]?[\\+\\-]?\\d*$");
            var isMatch = regex.IsMatch(e.Text);
            e.Handled = !isMatch;
        }
        /// <summary>
        /// Same digit-only rule as NumberValidationTextBox, applied to the trace range boxes.
        /// </summary>
        private void TraceRangeValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("[^0-9]+");
            var isMatch = regex.IsMatch(e.Text);
            e.Handled = isMatch;
        }

        private void BinaryHeaderTable_Selected(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the description of the selected binary header row. It does nothing when the
        /// selection is cleared or the item is not a BinaryHeaderRow.
        /// </summary>
        private void BinaryHeaderTable_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            var selectedRow = BinaryHeaderTable.SelectedItem as BinaryHeaderRow;
            if (selectedRow == null)
                return;
            string desc = selectedRow.Description;
            BinaryHeaderDescField.Text = desc;
        }

        /// <summary>
        /// Closing the endian drop-down always asks the model to re-read the file, even when the
        /// same value was picked again.
        /// </summary>
        private void EndianCombo_DropDownClosed(object sender, EventArgs e)
        {
            (DataContext as SEGYScannerViewModel).UpdateFromFileChange();
        }

        /// <summary>
        /// Casts SelectedItem directly. The SelectionChanged handler below performs the same update
        /// with null guards for the model and the row.
        /// </summary>
        private void TraceTable_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            long traceIndex = ((TraceHeader)TraceTable.SelectedItem).TraceNr;
            SEGYScannerViewModel model = DataContext as SEGYScannerViewModel;
            model.CurrentTrace = traceIndex;
            model.updateTraceColumnTableValues();
        }

        /// <summary>
        /// Keeps the model's current trace in step with the grid row the user picks, then refreshes
        /// the per-column values for that trace.
        /// </summary>
        private void TraceTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = DataContext as SEGYScannerViewModel;
            if (model == null)
                return;

            var selectedRow = TraceTable.SelectedItem as TraceHeader;
            if (selectedRow == null)
                return; // still loading, ignore

            long traceIndex = selectedRow.TraceNr;
            model.CurrentTrace = traceIndex;
            model.updateTraceColumnTableValues();
        }

        /// <summary>
        /// Enables copy only when at least one row is selected. While TraceTable is null, the
        /// comparison against null yields false.
        /// </summary>
        private void CopyTraceSelection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (TraceTable?.SelectedItems?.Count > 0);
            e.Handled = true;
        }

        /// <summary>
        /// Rows are sorted by TraceNr, so the clipboard text follows file order whatever order the
        /// rows were clicked in. The columns passed are the model's full TraceHeaderColumns list.
        /// </summary>
        private void CopyTraceSelection_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var model = DataContext as SEGYScannerViewModel;
            if (model == null)
                return;

            if (TraceTable?.SelectedItems == null)
                return;

            var selected = TraceTable.SelectedItems
                .Cast<TraceHeader>()
                .OrderBy(t => t.TraceNr)
                .ToList();

            if (selected.Count == 0)
                return;

            var sw = new StringWriter();
            TraceHeaderTableFormatter.WriteTsv(
                sw,
                selected,
                model.TraceHeaderColumns.ToList());

            Clipboard.SetText(sw.ToString(), TextDataFormat.UnicodeText);
            e.Handled = true;
        }
        /// <summary>
        /// The scope dialog is shown both the loaded row count and the file's trace count.
        /// Cancelling either dialog exits without writing. The current-window export runs
        /// synchronously on the UI thread. A whole-file export is handed to ExportAllTraces, which
        /// is async void, so this handler returns before that export finishes.
        /// </summary>
        private void ExportTraceHeaders_Click(object sender, RoutedEventArgs e)
        {
            var model = DataContext as SEGYScannerViewModel;
            if (model == null)
                return;

            long visibleCount = model.TraceHeaders?.Count ?? 0;
            long totalCount = model.NumberOfTracesInFile;

            var dialog = new ExportScopeDialog(visibleCount, totalCount)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true)
                return;

            var savePath = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = ".csv",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = SuggestedExportFileName(model)
            };
            if (savePath.ShowDialog() != true)
                return;

            string outputPath = savePath.FileName;
            var columns = model.TraceHeaderColumns.ToList();

            if (dialog.SelectedScope == ExportScope.CurrentWindow)
            {
                try
                {
                    // When TraceHeaders is null, an empty list is passed, so the formatter writes
                    // no trace rows.
                    using (var writer = new StreamWriter(outputPath, append: false, Encoding.UTF8))
                    {
                        TraceHeaderTableFormatter.WriteCsv(
                            writer,
                            model.TraceHeaders ?? new List<TraceHeader>(),
                            columns);
                    }
                    MessageBox.Show($"Exported {visibleCount} visible traces to {outputPath}", "Export complete");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Export failed: " + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            ExportAllTraces(model, columns, outputPath);
        }

        /// <summary>
        /// Builds the default save name from the loaded file, for example "line1.sgy" becomes
        /// "line1_trace_headers.csv". A null file name, or one with an empty base name, falls back
        /// to "segy".
        /// </summary>
        private static string SuggestedExportFileName(SEGYScannerViewModel model)
        {
            string baseName = Path.GetFileNameWithoutExtension(model.SEGYFilename ?? "segy");
            if (string.IsNullOrEmpty(baseName))
                baseName = "segy";
            return baseName + "_trace_headers.csv";
        }

        /// <summary>
        /// Writes the file in chunks on the main CIM thread, so a large file is never held in
        /// memory at once. WriteCsv is called with no rows, then WriteRowsOnly appends each chunk.
        /// Ends are capped at totalCount, so 25,000 traces give the ranges (0,10000), (10000,20000)
        /// and (20000,25000). The progress maximum and value are clamped to uint.MaxValue.
        /// </summary>
        private async void ExportAllTraces(SEGYScannerViewModel model, List<TraceHeaderColumn> columns, string outputPath)
        {
            long totalCount = model.NumberOfTracesInFile;
            const long chunkSize = 10000;
            var progress = new ProgressDialog("Exporting trace headers...", "Cancel",
                (uint)Math.Min(totalCount, uint.MaxValue));
            var progSource = new CancelableProgressorSource(progress);
            progress.Show();

            bool cancelled = false;
            long written = 0;
            Exception exportException = null;

            await QueuedTask.Run(() =>
            {
                try
                {
                    using (var writer = new StreamWriter(outputPath, append: false, Encoding.UTF8))
                    {
                        TraceHeaderTableFormatter.WriteCsv(writer, new List<TraceHeader>(), columns);
                        writer.Flush();

                        for (long start = 0; start < totalCount; start += chunkSize)
                        {
                            // Cancellation is checked only between chunks, so a chunk already
                            // being built is always finished and written.
                            if (progSource.Progressor.CancellationToken.IsCancellationRequested)
                            {
                                cancelled = true;
                                break;
                            }

                            long end = Math.Min(start + chunkSize, totalCount);
                            var chunk = model.BuildTraceHeadersInRange(start, end);
                            TraceHeaderTableFormatter.WriteRowsOnly(writer, chunk, columns);
                            // Flushing after each chunk means a cancelled or failed export leaves
                            // every completed chunk on disk. The cancellation message relies on
                            // this when it reports a partial file.
                            writer.Flush();
                            written += chunk.Count;
                            progSource.Value = (uint)Math.Min(written, uint.MaxValue);
                            progSource.Message = $"Exported {written:N0} of {totalCount:N0} traces";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is stored rather than rethrown, so the result is reported
                    // after the await, back on the UI thread.
                    exportException = ex;
                }
            }, progSource.Progressor);

            // An error takes priority over cancellation in the message shown. written counts the
            // rows the chunks actually returned.
            if (exportException != null)
            {
                MessageBox.Show("Export failed: " + exportException.Message, "Export failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (cancelled)
            {
                MessageBox.Show($"Export cancelled - partial file saved to {outputPath}", "Export cancelled");
            }
            else
            {
                MessageBox.Show($"Exported {written:N0} traces to {outputPath}", "Export complete");
            }
        }

        /// <summary>
        /// Precondition: TraceHeaders must contain a row whose TraceNr equals CurrentTrace, because
        /// First() throws when none matches. Selecting the row also raises the grid's selection
        /// handlers, which write the same trace back to the model.
        /// </summary>
        private void ScrollToCurrentTrace()
        {
            var model = DataContext as SEGYScannerViewModel;
            long ct = model.CurrentTrace;
            var v = model.TraceHeaders.Where(t => t.TraceNr == ct).First();
            TraceTable.SelectedItem = v;
            TraceTable.ScrollIntoView(v);
        }

        /// <summary>
        /// The header checkbox switches every trace header column on or off together.
        /// </summary>
        private void TraceHeaderColumn_Checked(object sender, RoutedEventArgs e)
        {
            var model = DataContext as SEGYScannerViewModel;
            if (model == null) return;
            model.CheckAllTraceHeaderColumns(true);
        }

        private void TraceHeaderColumn_UnChecked(object sender, RoutedEventArgs e)
        {
            var model = DataContext as SEGYScannerViewModel;
            if (model == null) return;
            model.CheckAllTraceHeaderColumns(false);
        }

        /// <summary>
        /// Shows the description of the column picked in the selector, and ignores a cleared
        /// selection.
        /// </summary>
        private void TraceTableColumnSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedColumn = TraceTableColumnSelector.SelectedItem as TraceHeaderColumn;
            if (selectedColumn == null)
                return;
            string desc = selectedColumn.Description;
            TraceHeaderDescriptionField.Text = desc;
        }

        /// <summary>
        /// Return or Tab in the file box rebuilds the header tables from the model's current state.
        /// </summary>
        private void SEGYFileBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return  || e.Key == Key.Tab)
            {
                (DataContext as SEGYScannerViewModel).updateTraceHeaderTables();
            }
        }

        /// <summary>
        /// Only informs the user about the scaler override. The override value itself is passed to
        /// the coordinate reads in ViewInMap_Button_Click.
        /// </summary>
        private void MapPreviewCoordScalarButton_Clicked(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Enter a number that will scale the X, Y coordinates. The number will be multiplied as-is. " +
                "Using this override will cancel the use of the coordinate scalar (pos 71-72) in the SEG-Y file.");
        }
    }
}
