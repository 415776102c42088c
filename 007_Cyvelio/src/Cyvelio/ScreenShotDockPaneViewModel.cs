/*
 * Backs a dock pane that gathers screenshot settings and asks the hosted web app, through
 * GroundModelModule.SendWebAppEvent, to capture its active window. Output goes to image files or
 * to feature-class records as attachments or image URLs. Layer choices come from the current
 * ChromePaneViewModel's FileItems and are refreshed on browser, chrome and active map view events.
 * In multiple-screenshot mode the chosen layer's features become the list of shots. Pixel size
 * comes from millimetres and DPI, from the client view size times a factor, or is typed directly.
 * Most setters cascade into updateSize, UpdateVisibility, updatePrintPreview and IsExecuteEnabled
 * notifications.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Data.UnitsOfMeasure;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Licensing;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Cyvelio.GroundModel;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using FieldDescription = ArcGIS.Core.Data.DDL.FieldDescription;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Cyvelio
{
    /// <summary>
    /// Pane state lives in plain fields exposed through SetProperty-based properties. The
    /// string-valued modes (output type, size unit, view extent, multi-screenshot mode) are
    /// compared as literals throughout, so a new mode value takes effect only where each comparison
    /// handles it.
    /// </summary>
    internal class ScreenShotDockPaneViewModel : DockPane, INotifyPropertyChanged
    {
        /// <summary>
        /// Passed to DockPaneManager.Find in Show, so it must match the ID the pane is registered
        /// under.
        /// </summary>
        private const string _dockPaneID = "Cyvelio_ScreenShotDockPane";

        private string _selectedOutputType;
        private string _selectedFolderPath;
        private string _selectedNewFeatureClassName;
        private string _selectedFileName;
        private string _selectedSizeUnit;
        private int _selectedWidthMM;
        private int _selectedHeightMM;
        private int _selectedWidthPX;
        private int _selectedHeightPX;
        /// <summary>
        /// Client view size in pixels, truncated from the doubles given to setClientSize. Both stay
        /// 0 until that call, which makes CurrentView sizing yield 0×0 and the capture width ratio
        /// divide by a zero width.
        /// </summary>
        private int _clientWidth;
        private int _clientheight;
        private int _selectedResolutionDPI;
        private double _selectedResolutionX;
        private double _selectedSizeScale;
        private string _selectedViewExtent;
        private string _selectedMultiScreenShotGeometrySource;
        private DatabaseItem _selectedDatabaseItem;

        private ProInputItem _screenShotFeatureClassInput;
        private Visibility _appendFeatureClassVisibility;
        private Visibility _newFeatureClassVisibility;
        private Visibility _toFileVisibility;
        private Visibility _zoomToLayerVisibility;
        private Visibility _sizeMMVisibility;
        private Visibility _resolutionVisibility;
        private Visibility _sizeScaleVisibility;
        private Visibility _multiScreenShotLayerSelectionLabelVisibility;
        /// <summary>
        /// True when the multi-screenshot layer last listed had selected features, so only those
        /// became shots. UpdateVisibility reads it to show the "x of y features selected" label.
        /// </summary>
        private bool _multiscreenshotlayerHasSelection = false;
        private ILogger _logger;

        /// <summary>
        /// Seeds defaults, then calls UpdateVisibility so every Visibility property matches them
        /// before the view binds. It then subscribes to the chrome and map view events that refill
        /// the layer lists. The multi-screenshot mode starts null, which UpdateScreenShotList
        /// treats as no mode.
        /// </summary>
        public ScreenShotDockPaneViewModel()
        {
            _logger = GroundModelCore.Resolve<ILogger>();
            _selectedOutputType = "File";
            _selectedFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            _selectedNewFeatureClassName = "CyvelioScreenShot";
            // Starts from a name not already present in the Pictures folder, e.g.
            // CyvelioScreenShot(1).jpg when CyvelioScreenShot.jpg exists.
            _selectedFileName = GetUniqueFileName(_selectedFolderPath, "CyvelioScreenShot.jpg");
            _selectedSizeUnit = "CurrentView";
            _selectedWidthMM = 200;
            _selectedHeightMM = 100;
            _selectedWidthPX = 1000;
            _selectedHeightPX = 500;
            _selectedResolutionDPI = 96;
            // Multiplier applied to the client view size in CurrentView mode: with factor 2, an
            // 800×600 view gives 1600×1200 pixels.
            _selectedResolutionX = 2;
            _selectedSizeScale = 1.0;
            _selectedViewExtent = "CurrentView";
            _selectedMultiScreenShotGeometrySource = "ViewGeometry";

            _screenShotFeatureClassInput = null;
            _selectedDatabaseItem = null;

            _isRunning = false;
            // Sent to the web app as zoomOutFactor, but only in multi-screenshot mode, via
            // getPrintPropertiesDict.
            _zoomOutFactor = 1.2;

            BrowseCommand = new DelegateCommand(Browse);
            TakeScreenshotCommand = new DelegateCommand(TakeScreenshot);
            TakeMultipleScreenshotCommand = new DelegateCommand(TakeMultipleScreenshots);
            UpdateVisibility();

            ChromePaneViewModel.ChromePaneViewModelChanged += OnBrowserUpdated;
            ChromePaneViewModel.CurrentChromeChanged += OnCurrentChromeViewModelChanged;
            ActiveMapViewChangedEvent.Subscribe(OnActiveMapViewChanged);

        }

        /// <summary>
        /// Rebinds the layer lists to the ChromePaneViewModel found for the incoming map's URI.
        /// With no incoming view, all lists are emptied, and UpdateFromBrowser also empties them
        /// when the lookup yields null.
        /// </summary>
        private void OnActiveMapViewChanged(ActiveMapViewChangedEventArgs args)
        {
            if (args.IncomingView == null)
            {
                UpdateFromBrowser(null);
                return;
            }
            var chromeModel = ChromePaneViewModel.getChromePaneViewModelForMap(args.IncomingView.Map.URI);
            UpdateFromBrowser(chromeModel);
        }
        /// <summary>
        /// Returns a file name, without its folder, that does not exist in folderPath. The
        /// unchanged name is tried first; if it is taken, a trailing (n) is stripped and numbering
        /// continues from n+1, otherwise from 1. Example: if Shot.jpg is taken the result is
        /// Shot(1).jpg, or Shot(2).jpg if that is taken too; if Shot(3).jpg is taken the result is
        /// Shot(4).jpg. Only existing files are checked, so two calls before anything is written
        /// return the same name.
        /// </summary>
        private string GetUniqueFileName(string folderPath, string fileName)
        {
            string fullPath = Path.Combine(folderPath, fileName);
            string name = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            int counter = 1;

            // Check if the name already ends with a "(number)" pattern
            var match = Regex.Match(name, @"^(.*)\((\d+)\)$");
            // Group 1 is everything before a final parenthesized number and group 2 is its digits,
            // so "a(b)(7)" yields "a(b)" and 7, and "Shot (7)" keeps its trailing space in group
            // 1.
            if (match.Success)
            {
                name = match.Groups[1].Value; // Strip the existing (number)
                // int.Parse throws OverflowException when the digits exceed the int range, e.g. a
                // name ending in (99999999999).
                counter = int.Parse(match.Groups[2].Value) + 1; // Start from next number
            }

            // Ends only when a free path is found; counter advances after each miss.
            while (File.Exists(fullPath))
            {
                string newFileName = $"{name}({counter}){extension}";
                fullPath = Path.Combine(folderPath, newFileName);
                counter++;
            }
            return Path.GetFileName(fullPath);
        }

        /// <summary>
        /// Always advances the number, even when the given name is still free, and then resolves
        /// collisions through GetUniqueFileName. Shot.jpg becomes Shot(1).jpg and Shot(3).jpg
        /// becomes Shot(4).jpg. If Shot(4).jpg exists, GetUniqueFileName parses the (4) and moves
        /// on to Shot(5).jpg. This gives every shot of a batch, and the next run, its own name.
        /// </summary>
        private string increaseUniqueFileNameCount(string folderPath, string fileName)
        {
            //this function is used when multiple screenshots are taken
            string name = Path.GetFileNameWithoutExtension(fileName);

            string extension = Path.GetExtension(fileName);
            int counter = 1;

            // Check if the name already ends with a "(number)" pattern
            var match = Regex.Match(name, @"^(.*)\((\d+)\)$");
            // Same suffix parsing as GetUniqueFileName, here used to pick the next number up
            // front.
            if (match.Success)
            {
                name = match.Groups[1].Value; // Strip the existing (number)
                counter = int.Parse(match.Groups[2].Value) + 1; // Start from next number
            }
            string newFileName = $"{name}({counter}){extension}";

            return GetUniqueFileName(folderPath, newFileName);
        }

        /// <summary>
        /// Compared against File, NewFeatureClassAttachment, NewFeatureClassURL,
        /// AppendFeatureClassAttachment and AppendFeatureClassURL. A change reshapes the visible
        /// inputs and re-evaluates which inputs IsExecuteEnabled requires. _takeScreenshot also
        /// sets it after creating a feature class.
        /// </summary>
        public string SelectedOutputType
        {
            get => _selectedOutputType;
            set
            {
                if (SetProperty(ref _selectedOutputType, value))
                {
                    UpdateVisibility();
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                    NotifyPropertyChanged(nameof(IsOutputToFeatureClass));
                }
            }
        }
        /// <summary>
        /// Any value other than File, including null, counts as feature-class output.
        /// </summary>
        public bool IsOutputToFeatureClass => SelectedOutputType != "File";

        /// <summary>
        /// With InputFeatureGeometry and non-File output, getPrintPropertiesDict sends
        /// UseInputFeatureGeometry true; the default ViewGeometry always sends false.
        /// </summary>
        public string SelectedMultiScreenShotGeometrySource
        {
            get => _selectedMultiScreenShotGeometrySource;
            set
            {
                SetProperty(ref _selectedMultiScreenShotGeometrySource, value);
            }
        }

        public string SelectedFolderPath
        {
            get => _selectedFolderPath;
            set
            {
                if (SetProperty(ref _selectedFolderPath, value))
                {
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }

        public string SelectedFileName
        {
            get => _selectedFileName;
            set
            {
                if (SetProperty(ref _selectedFileName, value))
                {
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }

        public string SelectedNewFeatureClassName
        {
            get => _selectedNewFeatureClassName;
            set
            {
                if (SetProperty(ref _selectedNewFeatureClassName, value))
                {
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }
        /// <summary>
        /// Takes mm, CurrentView, or any other value for typed pixels. updateSize runs first so the
        /// pixel values, and their own notifications, are current before visibility changes and the
        /// final preview update.
        /// </summary>
        public string SelectedSizeUnit
        {
            get => _selectedSizeUnit;
            set
            {
                if (SetProperty(ref _selectedSizeUnit, value))
                {
                    updateSize();
                    UpdateVisibility();
                    updatePrintPreview();
                }
            }
        }
        /// <summary>
        /// Millimetres feed the pixel size only in mm mode. In other modes updateSize leaves the
        /// pixels alone, and the value reaches the web app only as screenShotWidthMM through
        /// getPrintPropertiesDict.
        /// </summary>
        public int SelectedWidthMM
        {
            get => _selectedWidthMM;
            set
            {
                if (SetProperty(ref _selectedWidthMM, value))
                {
                    updateSize();
                    updatePrintPreview();
                }
            }
        }
        public int SelectedHeightMM
        {
            get => _selectedHeightMM;
            set
            {
                if (SetProperty(ref _selectedHeightMM, value))
                {
                    updateSize();
                    updatePrintPreview();
                }
            }
        }
        /// <summary>
        /// Set by the user in pixel mode and by updateSize otherwise. Each change refreshes the
        /// resolution warning, the execute state and the preview.
        /// </summary>
        public int SelectedWidthPX
        {
            get => _selectedWidthPX;
            set
            {
                if (SetProperty(ref _selectedWidthPX, value))
                {
                    NotifyPropertyChanged(nameof(IsResolutionTooHigh));
                    NotifyPropertyChanged(nameof(ResolutionWarningVisibility));
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                    updatePrintPreview();
                }
            }
        }
        public int SelectedHeightPX
        {
            get => _selectedHeightPX;
            set
            {
                if (SetProperty(ref _selectedHeightPX, value))
                {
                    NotifyPropertyChanged(nameof(IsResolutionTooHigh));
                    NotifyPropertyChanged(nameof(ResolutionWarningVisibility));
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                    updatePrintPreview();
                }
            }
        }

        private bool _isPixelSizeEnabled;
        /// <summary>
        /// True only when the size unit is neither mm nor CurrentView, which is when updateSize
        /// stops overwriting the pixel fields.
        /// </summary>
        public bool IsPixelSizeEnabled
        {
            get => _isPixelSizeEnabled;
            set => SetProperty(ref _isPixelSizeEnabled, value);
        }
        /// <summary>
        /// An oversized canvas disables execution before anything else is checked. Then each output
        /// type requires its input: File needs a folder and file name, the New types need a
        /// database, and the Append types need a chosen feature class; an unrecognized type passes.
        /// Multi-screenshot mode also needs a non-empty list. Example: File with folder and name
        /// set, multi mode on and an empty list gives false.
        /// </summary>
        public bool IsExecuteEnabled
        {
            get
            {
                if (IsResolutionTooHigh) return false;

                bool baseEnabled = true;
                if (SelectedOutputType == "File")
                    baseEnabled = !string.IsNullOrEmpty(SelectedFolderPath) && !string.IsNullOrEmpty(SelectedFileName) && !IsRunning;
                else if (SelectedOutputType == "NewFeatureClassAttachment" || SelectedOutputType == "NewFeatureClassURL")
                    baseEnabled = SelectedDatabaseItem != null && !IsRunning;
                else if (SelectedOutputType == "AppendFeatureClassAttachment" || SelectedOutputType == "AppendFeatureClassURL")
                    baseEnabled = ScreenShotFeatureClassInput != null && !IsRunning;

                if (!baseEnabled)
                    return false;

                if (MultipleScreenShot)
                    return MultiScreenShotListItems != null && MultiScreenShotListItems.Count > 0 && !IsRunning;
                return baseEnabled; 
            }
        }

        /// <summary>
        /// Width is widened to long before multiplying, so 50000×50000 = 2,500,000,000, which is
        /// above int.MaxValue, is still compared correctly. _takeScreenshot repeats the same
        /// constant, so the two must change together.
        /// </summary>
        public bool IsResolutionTooHigh => ((long)SelectedWidthPX * SelectedHeightPX) > 268435456L;

        public Visibility ResolutionWarningVisibility => IsResolutionTooHigh ? Visibility.Visible : Visibility.Collapsed;

        private bool _isRunning;
        /// <summary>
        /// True for the duration of _takeScreenshot, which blocks the execute buttons through
        /// IsExecuteEnabled.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (SetProperty(ref _isRunning, value))
                {
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }
        /// <summary>
        /// Receives the client area size from the view, dropping fractional parts. Recomputing
        /// matters in CurrentView mode, and the capture scale in _takeScreenshot divides by this
        /// width.
        /// </summary>
        public void setClientSize(double width, double height)
        {
            _clientWidth = (int)width;
            _clientheight = (int)height;
            updateSize();
            updatePrintPreview();
        }
        /// <summary>
        /// Only updateSize follows, and the preview updates through the pixel setters when the
        /// derived size actually changes. Outside mm mode DPI changes no pixels but is still sent
        /// as screenShotDPI.
        /// </summary>
        public int SelectedResolutionDPI
        {
            get => _selectedResolutionDPI;
            set
            {
                if (SetProperty(ref _selectedResolutionDPI, value))
                {
                    updateSize();
                }
            }
        }
        /// <summary>
        /// Affects the pixel size only in CurrentView mode.
        /// </summary>
        public double SelectedResolutionX
        {
            get => _selectedResolutionX;
            set
            {
                if (SetProperty(ref _selectedResolutionX, value))
                {
                    updateSize();
                }
            }
        }
        

        private FeatureClassComboBoxItem? _selectedZoomToLayer;
        /// <summary>
        /// Sent as zoomToLayer only when the view extent is ZoomToLayer.
        /// </summary>
        public FeatureClassComboBoxItem? SelectedZoomToLayer
        {
            get => _selectedZoomToLayer;
            set => SetProperty(ref _selectedZoomToLayer, value);
        }
        private FeatureClassComboBoxItem? _multiScreenShotSeismicLineLayer;
        /// <summary>
        /// Changing any of the three multi-screenshot layers rebuilds the list, even for a mode
        /// that is not selected, because UpdateScreenShotList reads the mode itself.
        /// UpdateScreenShotList is async void and returns before its query finishes, so the
        /// notification here sees the old list. The list method notifies again when it is done.
        /// </summary>
        public FeatureClassComboBoxItem? MultiScreenShotSeismicLineLayer
        {
            get => _multiScreenShotSeismicLineLayer;
            set
            {
                if (SetProperty(ref _multiScreenShotSeismicLineLayer, value))
                {
                    UpdateScreenShotList();
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }
        private FeatureClassComboBoxItem? _multiScreenShotIndexPolygonsLayer;
        public FeatureClassComboBoxItem? MultiScreenShotIndexPolygonsLayer
        {
            get => _multiScreenShotIndexPolygonsLayer;
            set
            {
                if (SetProperty(ref _multiScreenShotIndexPolygonsLayer, value))
                {
                    UpdateScreenShotList();
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }
        private FeatureClassComboBoxItem? _multiScreenShotSeismicInterpretationLayer;
        public FeatureClassComboBoxItem? MultiScreenShotSeismicInterpretationLayer
        {
            get => _multiScreenShotSeismicInterpretationLayer;
            set
            {
                if (SetProperty(ref _multiScreenShotSeismicInterpretationLayer, value))
                {
                    UpdateScreenShotList();
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }
        /// <summary>
        /// UpdateFromBrowser replaces this collection as a whole rather than editing it in place;
        /// the same holds for the three lists below.
        /// </summary>
        private ObservableCollection<FeatureClassComboBoxItem> _zoomToLayerItems;
        public ObservableCollection<FeatureClassComboBoxItem> ZoomToLayerItems
        {
            get => _zoomToLayerItems;
            set => SetProperty(ref _zoomToLayerItems, value);
        }
        private ObservableCollection<FeatureClassComboBoxItem> _seismicInterpretationLayerItems;
        public ObservableCollection<FeatureClassComboBoxItem> SeismicInterpretationLayerItems
        {
            get => _seismicInterpretationLayerItems;
            set => SetProperty(ref _seismicInterpretationLayerItems, value);
        }
        private ObservableCollection<FeatureClassComboBoxItem> _seismicLinesLayerItems;
        public ObservableCollection<FeatureClassComboBoxItem> SeismicLinesLayerItems
        {
            get => _seismicLinesLayerItems;
            set => SetProperty(ref _seismicLinesLayerItems, value);
        }
        private ObservableCollection<FeatureClassComboBoxItem> _indexPolygonsLayerItems;
        public ObservableCollection<FeatureClassComboBoxItem> IndexPolygonsLayerItems
        {
            get => _indexPolygonsLayerItems;
            set => SetProperty(ref _indexPolygonsLayerItems, value);
        }

        /// <summary>
        /// One entry per feature, or per selected feature, of the chosen layer. The
        /// multiple-screenshot command captures every ObjectId in this list.
        /// </summary>
        private ObservableCollection<MultiScreenShotComboBoxItem> _multiScreenShotListItems;
        public ObservableCollection<MultiScreenShotComboBoxItem> MultiScreenShotListItems
        {
            get => _multiScreenShotListItems;
            set => SetProperty(ref _multiScreenShotListItems, value);
        }

        private MultiScreenShotComboBoxItem _selectedMultiScreenShotListItem;
        /// <summary>
        /// Selecting an entry moves the preview to that feature. While multi mode is on, the
        /// single-shot command captures only this feature.
        /// </summary>
        public MultiScreenShotComboBoxItem SelectedMultiScreenShotListItem
        {
            get => _selectedMultiScreenShotListItem;
            set
            {
                if (SetProperty(ref _selectedMultiScreenShotListItem, value))
                {
                    updatePrintPreview();
                }
            }
        }

        /// <summary>
        /// Sent as elementScale and multiplied by the width ratio into the capture scale in
        /// _takeScreenshot.
        /// </summary>
        public double SelectedSizeScale
        {
            get => _selectedSizeScale;
            set
            {
                if (SetProperty(ref _selectedSizeScale, value))
                {
                    updatePrintPreview();
                }
            }
        }

        /// <summary>
        /// Takes CurrentView or ZoomToLayer. Only visibility follows; the preview is not refreshed.
        /// </summary>
        public string SelectedViewExtent
        {
            get => _selectedViewExtent;
            set
            {
                if (SetProperty(ref _selectedViewExtent, value))
                {
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// Turning it off sends a reset to the web app, and turning it on sends the current
        /// properties.
        /// </summary>
        private bool _isPreviewEnabled;
        public bool IsPreviewEnabled
        {
            get => _isPreviewEnabled;
            set
            {
                if (SetProperty(ref _isPreviewEnabled, value))
                {
                    updatePrintPreview();
                }
            }
        }

        /// <summary>
        /// Geodatabase for the New output types. _takeScreenshot opens its Path as a file
        /// geodatabase connection.
        /// </summary>
        public DatabaseItem? SelectedDatabaseItem
        {
            get => _selectedDatabaseItem;
            set
            {
                if (SetProperty(ref _selectedDatabaseItem, value))
                {
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }

        /// <summary>
        /// Target feature class for Append output. _takeScreenshot also assigns it after it creates
        /// a new class.
        /// </summary>
        public ProInputItem ScreenShotFeatureClassInput
        {
            get => _screenShotFeatureClassInput;
            set
            {
                if (SetProperty(ref _screenShotFeatureClassInput, value))
                {
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }

        /// <summary>
        /// Sent only in multi-screenshot mode, yet any change still refreshes the preview.
        /// </summary>
        private double _zoomOutFactor;
        public double ZoomOutFactor
        {
            get => _zoomOutFactor;
            set
            {
                if (SetProperty(ref _zoomOutFactor, value))
                {
                    updatePrintPreview();
                }
            }
        }

        /// <summary>
        /// After UpdateScreenShotList it reads like "5 of 20 features selected:", where 20 is the
        /// feature class row count. It is not reset when the list is cleared.
        /// </summary>
        private string _multiScreenShotLayerSelectionLabel = "Screenshot list:";
        public string MultiScreenShotLayerSelectionLabel
        {
            get => _multiScreenShotLayerSelectionLabel;
            private set
            {
                if (_multiScreenShotLayerSelectionLabel != value)
                {
                    _multiScreenShotLayerSelectionLabel = value;
                    NotifyPropertyChanged(nameof(MultiScreenShotLayerSelectionLabel));
                }
            }
        }
        /// <summary>
        /// Reads "n Screen Shots:" when a list is built and "Screen Shots:" otherwise.
        /// </summary>
        private string _screenShotListLabel = "Screenshot list:";
        public string ScreenshotListLabel
        {
            get => _screenShotListLabel;
            private set
            {
                if (_screenShotListLabel != value)
                {
                    _screenShotListLabel = value;
                    NotifyPropertyChanged(nameof(ScreenshotListLabel));
                }
            }
        }

        public Visibility MultiScreenShotLayerSelectionLabelVisibility
        {
            get => _multiScreenShotLayerSelectionLabelVisibility;
            set => SetProperty(ref _multiScreenShotLayerSelectionLabelVisibility, value);
        }

        public Visibility AppendFeatureClassInputVisibility
        {
            get => _appendFeatureClassVisibility;
            set => SetProperty(ref _appendFeatureClassVisibility, value);
        }

        public Visibility NewFeatureClassVisibility
        {
            get => _newFeatureClassVisibility;
            set => SetProperty(ref _newFeatureClassVisibility, value);
        }

        public Visibility ToFileClassVisibility
        {
            get => _toFileVisibility;
            set => SetProperty(ref _toFileVisibility, value);
        }

        public Visibility ZoomToLayerVisibility
        {
            get => _zoomToLayerVisibility;
            set => SetProperty(ref _zoomToLayerVisibility, value);
        }

        public Visibility SizeMMVisibility
        {
            get => _sizeMMVisibility;
            set => SetProperty(ref _sizeMMVisibility, value);
        }
        public Visibility ResolutionXVisibility
        {
            get => _resolutionVisibility;
            set => SetProperty(ref _resolutionVisibility, value);
        }
        public Visibility SizeScaleVisibility
        {
            get => _sizeScaleVisibility;
            set => SetProperty(ref _sizeScaleVisibility, value);
        }

        /// <summary>
        /// These three visibilities are computed from MultipleScreenShot and the mode rather than
        /// stored. Their inputs' setters therefore raise notifications for them by name.
        /// </summary>
        public Visibility MultiScreenShotSeismicInterpretationVisible
        {
            get => (MultipleScreenShot && SelectedMultiScreenShotMode == "SeismicInterpretation") ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility MultiScreenShotSeismicLinesVisible
        {
            get => (MultipleScreenShot && SelectedMultiScreenShotMode == "SeismicLines") ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility MultiScreenShotIndexPolygonsVisible
        {
            get => (MultipleScreenShot && SelectedMultiScreenShotMode == "MapSeriesIndexPolygons") ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool _multipleScreenShot;

        /// <summary>
        /// Toggling notifies each derived visibility and the execute state. It does not rebuild the
        /// list or call UpdateVisibility.
        /// </summary>
        public bool MultipleScreenShot
        {
            get => _multipleScreenShot; set
            {
                if (SetProperty(ref _multipleScreenShot, value))
                {
                    NotifyPropertyChanged(nameof(MultipleScreenShotVisibility));
                    NotifyPropertyChanged(nameof(MultiScreenShotSeismicInterpretationVisible));
                    NotifyPropertyChanged(nameof(MultiScreenShotSeismicLinesVisible));
                    NotifyPropertyChanged(nameof(MultiScreenShotIndexPolygonsVisible));
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }

        public Visibility MultipleScreenShotVisibility => MultipleScreenShot ? Visibility.Visible : Visibility.Collapsed;

        private string _selectedMultiScreenShotMode;
        /// <summary>
        /// SeismicInterpretation, SeismicLines or MapSeriesIndexPolygons selects which layer feeds
        /// the list; any other value empties it.
        /// </summary>
        public string SelectedMultiScreenShotMode
        {
            get => _selectedMultiScreenShotMode;
            set
            {
                if (SetProperty(ref _selectedMultiScreenShotMode, value))
                {
                    NotifyPropertyChanged(nameof(MultiScreenShotSeismicInterpretationVisible));
                    NotifyPropertyChanged(nameof(MultiScreenShotSeismicLinesVisible));
                    NotifyPropertyChanged(nameof(MultiScreenShotIndexPolygonsVisible));
                    UpdateScreenShotList();
                    NotifyPropertyChanged(nameof(IsExecuteEnabled));
                }
            }
        }
        public ICommand BrowseCommand { get; }
        public ICommand TakeScreenshotCommand { get; }
        public ICommand TakeMultipleScreenshotCommand { get; }

        /// <summary>
        /// Uses the Windows Forms folder dialog. Only OK changes the folder, and the using block
        /// disposes the dialog.
        /// </summary>
        private void Browse(object parameter)
        {
            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "Select a folder";
                folderBrowserDialog.ShowNewFolderButton = true;

                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SelectedFolderPath = folderBrowserDialog.SelectedPath;
                }
            }
        }
        /// <summary>
        /// Rebuilds the screenshot list from the current mode's layer and does nothing without a
        /// current chrome viewer. The layer is resolved from its TocItemId; if none is chosen or it
        /// is not a FeatureLayer, the list is emptied. The feature query runs on the ArcGIS Pro
        /// main CIM thread via QueuedTask.Run, and results are applied after the await. Being async
        /// void, callers continue before it finishes and receive none of its exceptions.
        /// </summary>
        public async void UpdateScreenShotList()
        {
            if (ChromePaneViewModel.CurrentChromeViewer == null)
            {
                return;
            }
            string multiScreenShotType = SelectedMultiScreenShotMode;

            List<MultiScreenShotComboBoxItem> items = null;
            long totalFeaturesCount = 0;
            FeatureClassComboBoxItem? multiScreenShotLayerItem;
            if (multiScreenShotType == "SeismicInterpretation" || multiScreenShotType == "SeismicLines" || multiScreenShotType == "MapSeriesIndexPolygons")
            {
                if (multiScreenShotType == "SeismicInterpretation")
                    multiScreenShotLayerItem = MultiScreenShotSeismicInterpretationLayer;
                else if (multiScreenShotType == "SeismicLines")
                    multiScreenShotLayerItem = MultiScreenShotSeismicLineLayer;
                else
                    multiScreenShotLayerItem = MultiScreenShotIndexPolygonsLayer;

                if (multiScreenShotLayerItem == null)
                {
                    items = null;
                    _multiscreenshotlayerHasSelection = false;
                }
                else
                {
                    // The pattern match both resolves and type-checks the layer; any other layer
                    // type leaves items null.
                    if (ChromePaneViewModel.CurrentChromeViewer?.LayerFromTocItemId(multiScreenShotLayerItem.TocItemId) is FeatureLayer layer)
                    {

                        items = await QueuedTask.Run<List<MultiScreenShotComboBoxItem>>(() =>
                        {

                            // A null feature class yields a null list, handled below as empty.
                            FeatureClass fc = layer.GetFeatureClass();
                            if (fc == null)
                            {
                                return null;
                            }
                            // Counts the rows of the whole feature class, not only the selection,
                            // for the "x of y" label. The lambda writes the captured local, which
                            // is read after the await.
                            totalFeaturesCount = fc.GetCount();
                            bool hasPageNumber = false;
                            // 1. Determine which field to use for the name
                            var nameField = layer.GetFieldDescriptions().FirstOrDefault(f => f.Name.ToLower() == "name" || f.Name.ToLower() == "pagename");
                            // Names compare in lower case, so Name, NAME and PageName all match,
                            // and pagenumber is tried only when neither exists. hasPageNumber is
                            // set whenever this fallback runs, but the null check on nameField
                            // comes first. Entries are therefore named like "1 ObjectID 42", "2
                            // PageNumber7" or "3 North", numbered from 1 in enumeration order.
                            if (nameField == null)
                            {
                                nameField = layer.GetFieldDescriptions().FirstOrDefault(f => f.Name.ToLower() == "pagenumber");
                                hasPageNumber = true;
                            }


                            // 2. Decide which set of features to iterate
                            IEnumerable<Feature> features;
                            // With a selection, only selected features are listed and the label
                            // counts them against the total; otherwise every feature is listed.
                            if (layer.SelectionCount > 0)
                            {
                                features = LayerUtils.FeatureLayerGetSelectedFeatures(layer);
                                // Written here on the worker thread and read by UpdateVisibility
                                // after the await.
                                _multiscreenshotlayerHasSelection = true;
                            }
                            else
                            {
                                features = LayerUtils.FeatureLayerGetAllFeatures(layer);
                                _multiscreenshotlayerHasSelection = false;
                            }

                            // 3. Map them to your UI items
                            return features
                                .Select((item, index) => new MultiScreenShotComboBoxItem
                                {
                                    ObjectId = item.GetObjectID(),
                                    // Ternary logic: if no name field, use index. If found, use the specific column name.
                                    Name = nameField == null
                                            ? $"{index + 1} ObjectID " + item.GetObjectID().ToString()
                                            : hasPageNumber
                                                ? $"{index + 1} PageNumber" + item[nameField.Name]?.ToString() // e.g., "Map_Title"
                                                : $"{index + 1} " + item[nameField.Name]?.ToString(), // e.g., "Map_Title"
                                    MultiScreenShotType = multiScreenShotType,
                                })
                                .ToList();
                        });

                    }
                }
            }
            else
            {
                multiScreenShotLayerItem = null;
                items = null;
                _multiscreenshotlayerHasSelection = false;
            }
            // Covers the mode branches where no layer is chosen, resetting list and flag again
            // after any await.
            if (multiScreenShotLayerItem == null)
            {
                items = null;
                _multiscreenshotlayerHasSelection = false;
            }
            // A built list, even an empty one, updates both labels. A null result clears the list
            // and leaves the selection label as it was.
            if (items != null)
            {

                MultiScreenShotListItems = new ObservableCollection<MultiScreenShotComboBoxItem>(items);
                int itemCount = items.Count;
                ScreenshotListLabel = $"{itemCount} Screen Shots:";
                MultiScreenShotLayerSelectionLabel = $"{itemCount} of {totalFeaturesCount} features selected:";
            }
            else
            {
                MultiScreenShotListItems = new ObservableCollection<MultiScreenShotComboBoxItem>();
                ScreenshotListLabel = "Screen Shots:";
            }

            // Visibility and execute state are refreshed last, once the list and selection flag
            // are final.
            UpdateVisibility();
            NotifyPropertyChanged(nameof(IsExecuteEnabled));

        }

        /// <summary>
        /// Fills the four layer pick lists from the chrome model's FileItems, matching on the type
        /// string of ContentItemType values. Zoom-to gets feature layers and interpreted horizons,
        /// with URL; seismic interpretation gets interpreted horizons; seismic lines gets 2D
        /// seismic layers; index polygons gets feature layers. Index is 1-based within each
        /// filtered list. A null model or null FileItems empties all four. Current layer selections
        /// are left as they are, and the screenshot list is rebuilt at the end.
        /// </summary>
        private void UpdateFromBrowser(ChromePaneViewModel chromeModel)
        {
            if (chromeModel == null)
            {
                ZoomToLayerItems = new ObservableCollection<FeatureClassComboBoxItem>();
                SeismicInterpretationLayerItems = new ObservableCollection<FeatureClassComboBoxItem>();
                SeismicLinesLayerItems = new ObservableCollection<FeatureClassComboBoxItem>();
                IndexPolygonsLayerItems = new ObservableCollection<FeatureClassComboBoxItem>();
            }
            else
            {
                if (chromeModel.FileItems is var items && items != null)
                {

                    var zoomToLayerItemList = items.Where(i => i.type == ContentItemType.FEATURELAYER.ToString() || i.type == ContentItemType.INTERPRETED_HORIZONS_LAYER.ToString())
                        .Select((item, index) => new FeatureClassComboBoxItem
                        {
                            TocItemId = item.Id,
                            Name = item.Name,
                            Index = index + 1,
                            url = item.URL
                        }).ToList();
                    ZoomToLayerItems = new ObservableCollection<FeatureClassComboBoxItem>(zoomToLayerItemList);

                    var seismicInterpretationLayerList = items.Where(i => i.type == ContentItemType.INTERPRETED_HORIZONS_LAYER.ToString())
                        .Select((item, index) => new FeatureClassComboBoxItem
                        {
                            TocItemId = item.Id,
                            Name = item.Name,
                            Index = index + 1,

                        }).ToList();
                    SeismicInterpretationLayerItems = new ObservableCollection<FeatureClassComboBoxItem>(seismicInterpretationLayerList);

                    var seismicLinesLayerList = items.Where(i => i.type == ContentItemType.SEISMIC2DLAYER.ToString())
                        .Select((item, index) => new FeatureClassComboBoxItem
                        {
                            TocItemId = item.Id,
                            Name = item.Name,
                            Index = index + 1,
                        }).ToList();
                    SeismicLinesLayerItems = new ObservableCollection<FeatureClassComboBoxItem>(seismicLinesLayerList);

                    var indexPolygonsLayerList = items.Where(i => i.type == ContentItemType.FEATURELAYER.ToString())
                        .Select((item, index) => new FeatureClassComboBoxItem
                        {
                            TocItemId = item.Id,
                            Name = item.Name,
                            Index = index + 1
                        }).ToList();
                    IndexPolygonsLayerItems = new ObservableCollection<FeatureClassComboBoxItem>(indexPolygonsLayerList);
                }
                else
                {
                    ZoomToLayerItems = new ObservableCollection<FeatureClassComboBoxItem>();
                    SeismicInterpretationLayerItems = new ObservableCollection<FeatureClassComboBoxItem>();
                    SeismicLinesLayerItems = new ObservableCollection<FeatureClassComboBoxItem>();
                    IndexPolygonsLayerItems = new ObservableCollection<FeatureClassComboBoxItem>();
                }
            }
            UpdateScreenShotList();
        }
        /// <summary>
        /// A null sender clears the lists; otherwise the new current chrome model is taken from
        /// CurrentChromeChangedEventArgs.
        /// </summary>
        public void OnCurrentChromeViewModelChanged(object sender, EventArgs e)
        {
            if (sender == null)
            {
                UpdateFromBrowser(null);
                return;
            }
            var temp = e as CurrentChromeChangedEventArgs;
            ChromePaneViewModel chromeModel = temp.newCurrent;
            UpdateFromBrowser(chromeModel);

        }
        /// <summary>
        /// Item creation, update and deletion all trigger the same full rebuild from the sending
        /// chrome model; other event types are ignored.
        /// </summary>
        public void OnBrowserUpdated(object sender, EventArgs e)
        {
            ChromePaneViewModel chromeModel = sender as ChromePaneViewModel;
            BrowserEventArgs browserEvent = e as BrowserEventArgs;
            if (browserEvent.EventType == BrowserObserverEvent.ITEM_CREATED)
            {
                UpdateFromBrowser(chromeModel);
            }
            else if (browserEvent.EventType == BrowserObserverEvent.ITEM_UPDATED)
            {
                UpdateFromBrowser(chromeModel);
            }
            else if (browserEvent.EventType == BrowserObserverEvent.ITEM_DELETED)
            {
                UpdateFromBrowser(chromeModel);
            }

        }

        /// <summary>
        /// Captures the current view once, or only the selected list entry when multi mode is on.
        /// </summary>
        private void TakeScreenshot(object parameter)
        {
            _takeScreenshot(false);
        }

        /// <summary>
        /// Captures every entry of the screenshot list in one request.
        /// </summary>
        private void TakeMultipleScreenshots(object parameter)
        {
            _takeScreenshot(true);

        }
        /// <summary>
        /// Validates and prepares the output target, builds the argument dictionary and sends one
        /// capture request to the web app. A New output type first creates a feature class and
        /// switches the output type to the matching Append type. The Append checks below then run
        /// against the new class, and later runs append to it instead of creating another. Every
        /// early return still passes through finally, which clears IsRunning.
        /// </summary>
        private async void _takeScreenshot(bool multipleScreenshot)
        {
            try
            {
                // Disables the execute buttons until the finally block.
                IsRunning = true;


                if (SelectedOutputType == "NewFeatureClassAttachment" || SelectedOutputType == "NewFeatureClassURL")
                {
                    // Schema work runs on the ArcGIS Pro main thread via QueuedTask.Run. A null
                    // result means creation was refused or failed, and the run ends.
                    var newScreenShotFCInput = await QueuedTask.Run<ProInputItem?>(async () =>
                    {
                        // Attachment output needs the licence level, cast to int, to be at least
                        // 200; below that the run ends with a logged error.
                        if (SelectedOutputType == "NewFeatureClassAttachment" && (int)LicenseInformation.Level < 200)
                        {
                            _logger.LogError("You do not have sufficient license level to enable feature class attachments");
                            return null;
                        }
                        // Opened from SelectedDatabaseItem.Path as a file geodatabase and disposed
                        // in the finally below.
                        var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(SelectedDatabaseItem.Path)));
                        try
                        {

                            // The requested name passes through
                            // FeatureClassUtils.GetUniqueFeatureClassName first, and every later
                            // step uses fcName, not SelectedNewFeatureClassName.
                            var fcName = FeatureClassUtils.GetUniqueFeatureClassName(SelectedDatabaseItem.Path, SelectedNewFeatureClassName);

                            // Attribute schema for each screenshot record; text fields hold up to
                            // 255 characters.
                            List<FieldDescription> fieldDescriptions =
                            [
                                FieldDescription.CreateStringField("Name", 255),
                                FieldDescription.CreateStringField("SeismicId", 255),
                                FieldDescription.CreateStringField("FocusLayer", 255),
                                FieldDescription.CreateIntegerField("FocusLayerObjectId"),
                                FieldDescription.CreateIntegerField("WidthPixels"),
                                FieldDescription.CreateIntegerField("HeightPixels"),
                                new FieldDescription("WidthMM", FieldType.Double),
                                new FieldDescription("HeightMM", FieldType.Double),
                                new FieldDescription("DPI", FieldType.Double),
                                FieldDescription.CreateStringField("Scale_str", 255),
                                new FieldDescription("Z_Scale", FieldType.Double)
                            ];

                            // Only the URL variant gets ImageURL, the field the Append URL check
                            // below requires.
                            if (SelectedOutputType == "NewFeatureClassURL")
                            {
                                fieldDescriptions.Add(FieldDescription.CreateStringField("ImageURL", 255));
                            }

                            // Uses polygon shapes only in multi-screenshot MapSeriesIndexPolygons
                            // mode and points otherwise, in the active map's spatial reference, so
                            // MapView.Active must be non-null here.
                            var shapeDescription = new ShapeDescription(
                                (MultipleScreenShot && SelectedMultiScreenShotMode == "MapSeriesIndexPolygons" ? GeometryType.Polygon : GeometryType.Point),
                                MapView.Active.Map.SpatialReference
                            )
                            {
                                HasM = false,
                                HasZ = false
                            };

                            var fcDescription = new FeatureClassDescription(fcName, fieldDescriptions, shapeDescription);

                            var schemaBuilder = new SchemaBuilder(geodatabase);
                            // Create only queues the description; Build applies it and returns
                            // whether it succeeded.
                            schemaBuilder.Create(fcDescription);

                            bool success;
                            // An InvalidOperationException from Build is reported to the user as
                            // an active edit session, and the run ends with null.
                            try
                            {
                                success = schemaBuilder.Build();
                            }
                            catch (InvalidOperationException ex)
                            {
                                MessageBox.Show(
                                    "Cannot create feature class while an edit session is active. " +
                                    "Please stop editing and try again.\n\nDetails: " + ex.Message,
                                    "Cyvelio"
                                );
                                return null;
                            }

                            if (!success)
                            {

                                return null;
                            }
                            // Attachments are enabled through geoprocessing after the class
                            // exists. A failure is logged and ends the run with the created class
                            // left in the database.
                            if (SelectedOutputType == "NewFeatureClassAttachment")
                            {
                                (success, string msg) = await GPUtils.EnableFeatureClassAttachment(SelectedDatabaseItem.Path, fcName);
                                if (!success)
                                {
                                    _logger.LogError($"Failed to enable attachment for {fcName} in {SelectedDatabaseItem.Path}: {msg}");
                                    return null;
                                }
                            }
                            // Adds the new class to the active map and records its map and layer
                            // URIs in the ProInputItem that then serves as the Append target.
                            var mapMember = LayerUtils.addLayerToMap(System.IO.Path.Combine(SelectedDatabaseItem.Path, fcName), MapView.Active.Map.URI);
                            var layerURI = mapMember.URI;
                            var newFCProInput = new ProInputItem(fcName, SelectedDatabaseItem.Path, fcName, MapView.Active.Map.URI, layerURI);
                            // Switching to the Append type here goes through the
                            // SelectedOutputType setter, updating visibility and the execute
                            // state.
                            if (SelectedOutputType == "NewFeatureClassAttachment")
                            {
                                SelectedOutputType = "AppendFeatureClassAttachment";
                            }
                            else
                            {
                                SelectedOutputType = "AppendFeatureClassURL";
                            }

                            return newFCProInput;


                        }
                        finally
                        {
                            // Disposes the geodatabase on every path out of the lambda, including
                            // null returns.
                            geodatabase?.Dispose();
                        }
                    });
                    if (newScreenShotFCInput == null)
                    {
                        return;
                    }
                    // Stored only after success, so the Append checks below see the new class.
                    ScreenShotFeatureClassInput = newScreenShotFCInput;
                }

                bool useFeatureClassAttachments = false;
                // Append attachment output requires attachments enabled on the target; otherwise
                // the run stops with a logged error.
                if (SelectedOutputType == "AppendFeatureClassAttachment")
                {
                    bool hasAttachments = await QueuedTask.Run<bool>(() =>
                    {
                        // The using declaration disposes the connection when the lambda ends.
                        using var ta = ProInputItemLoader.instance.getFeatureClassConnection(ScreenShotFeatureClassInput);

                        return ta.featureClass.IsAttachmentEnabled();
                    });
                    if (!hasAttachments)
                    {
                        _logger.LogError("Attachments not enabled for " + ScreenShotFeatureClassInput.Name + " in " + ScreenShotFeatureClassInput.ItemPath);
                        return;
                    }
                    useFeatureClassAttachments = true;
                }

                // URL output requires an ImageURL field; FindField returns -1 when it is absent.
                if (SelectedOutputType == "AppendFeatureClassURL")
                {
                    bool hasImageURLField = await QueuedTask.Run<bool>(() =>
                    {
                        using var table = ProInputItemLoader.instance.getFeatureClassConnection(ScreenShotFeatureClassInput);
                        return table.featureClass.GetDefinition().FindField("ImageURL") != -1;
                    });
                    if (!hasImageURLField)
                    {
                        _logger.LogError("Attribute \"ImageURL\" not found in " + ScreenShotFeatureClassInput.Name + " in " + ScreenShotFeatureClassInput.ItemPath);
                        return;
                    }
                }

                // Capture scale relative to the on-screen view: 1600 px output from an 800 px
                // client gives a ratio of 2, and SelectedSizeScale 1.0 then gives a scale of 2.0.
                // Floating-point division by a zero client width yields infinity rather than
                // throwing.
                double size_ratio = (double)SelectedWidthPX / _clientWidth;
                double scale = SelectedSizeScale * size_ratio;
                long canvasPixels = (long)SelectedWidthPX * SelectedHeightPX;
                // Same cap as IsResolutionTooHigh, checked again before any request is built. The
                // message reports megapixels by integer division, so 300,500,000 px shows as 300
                // MP.
                if (canvasPixels > 268435456L)
                {
                    _logger.LogError($"Screenshot resolution too high: {SelectedWidthPX} × {SelectedHeightPX} px ({canvasPixels / 1_000_000L} MP) exceeds the maximum supported screenshot resolution. Reduce the DPI or paper size and try again.");
                    return;
                }
                // Starts from the same properties the preview uses, then adds the entries only the
                // capture needs.
                var photoArgsDict = getPrintPropertiesDict();
                photoArgsDict["outputType"] = SelectedOutputType;
                photoArgsDict["featureClassInput"] = ScreenShotFeatureClassInput;
                photoArgsDict["scale"] = scale;
                photoArgsDict["widthPX"] = SelectedWidthPX;
                photoArgsDict["heightPX"] = SelectedHeightPX;
                photoArgsDict["viewExtent"] = SelectedViewExtent;
                photoArgsDict["useAttachments"] = useFeatureClassAttachments;
                // The zoomToLayer key is present in every request, null unless the extent is
                // ZoomToLayer.
                if (SelectedViewExtent == "ZoomToLayer")
                {
                    photoArgsDict["zoomToLayer"] = SelectedZoomToLayer;
                }
                else
                {
                    photoArgsDict["zoomToLayer"] = null;
                }
                // URL output is given a folder and file name, just like File output.
                if (SelectedOutputType == "File" || SelectedOutputType == "AppendFeatureClassURL")
                {
                    photoArgsDict["outputFolder"] = SelectedFolderPath;
                    photoArgsDict["outputFilename"] = SelectedFileName;
                }

                if (SelectedOutputType != "File")
                {
                    // The target feature class travels as a JSON string of the ProInputItem.
                    photoArgsDict["outputFeatureClass"] = JsonSerializer.Serialize(ScreenShotFeatureClassInput);
                }

                // Batch mode sends one object ID per list entry, in list order, with a matching
                // list of file names.
                if (multipleScreenshot)
                {
                    var objectIds = MultiScreenShotListItems.Select(item => item.ObjectId).ToList();
                    photoArgsDict["MultiScreenShotObjectIds"] = objectIds;
                    //build filename list
                    var currentFileName = SelectedFileName;
                    List<string> filenames = new List<string>();
                    // Names are reserved one after another without writing any file. Starting at
                    // Shot.jpg with no files present, three IDs give Shot.jpg, Shot(1).jpg and
                    // Shot(2).jpg. outputFilename then holds a List<string> instead of a string,
                    // and the last name is kept so the step below moves past it.
                    for (int i = 0; i < objectIds.Count; i++)
                    {
                        filenames.Add(currentFileName);
                        currentFileName = increaseUniqueFileNameCount(SelectedFolderPath, currentFileName);
                    }
                    photoArgsDict["outputFilename"] = filenames;
                    SelectedFileName = filenames.Last();
                }
                else
                {
                    // A single shot in multi mode captures only the selected list entry; with no
                    // selection, the ID key is left out.
                    if (MultipleScreenShot && SelectedMultiScreenShotListItem != null)
                    {
                        photoArgsDict["MultiScreenShotObjectIds"] = new List<long> { SelectedMultiScreenShotListItem.ObjectId };
                    }
                }
                // Sent without an await, so the finally block clears IsRunning as soon as the
                // request is dispatched.
                GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.REQ_ACTIVE_WINDOW_SCREENSHOT, photoArgsDict);
                // Advances the file name so the next capture gets a new one, e.g. Shot(2).jpg
                // becomes Shot(3).jpg.
                if (SelectedOutputType == "File" || SelectedOutputType == "AppendFeatureClassURL")
                {

                    var nextfilename = increaseUniqueFileNameCount(SelectedFolderPath, SelectedFileName);
                    SelectedFileName = nextfilename;
                }



            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Builds the properties shared by the preview and the capture request. heightByWidth is
        /// 500/1000 = 0.5 for the default size; a zero pixel width gives infinity or NaN instead of
        /// an exception. Multi mode adds the mode, zoomOutFactor, UseInputFeatureGeometry and, only
        /// when that mode's layer is set, its id and name. UseInputFeatureGeometry is true only for
        /// InputFeatureGeometry with non-File output.
        /// </summary>
        private Dictionary<string, object> getPrintPropertiesDict()
        {
            double heightByWidth = (double)SelectedHeightPX / (double)SelectedWidthPX;
            Dictionary<string, object> printPropDict = new Dictionary<string, object>
            {
                {"heightByWidth", heightByWidth},
                {"elementScale", SelectedSizeScale},
                {"screenShotWidthPX", SelectedWidthPX},
                {"screenShotHeightPx", SelectedHeightPX},
                {"screenShotWidthMM", SelectedWidthMM},
                {"screenShotHeightMM", SelectedHeightMM},
                {"screenShotSizeMethod", SelectedSizeUnit},
                {"screenShotDPI", SelectedResolutionDPI}
            };
            if (MultipleScreenShot)
            {
                printPropDict["MultiScreenShotMode"] = SelectedMultiScreenShotMode;
                if (SelectedMultiScreenShotMode == "SeismicInterpretation" && MultiScreenShotSeismicInterpretationLayer != null)
                {
                    printPropDict["MultiScreenShotLayer"] = MultiScreenShotSeismicInterpretationLayer.TocItemId;
                    printPropDict["MultiScreenShotLayerName"] = MultiScreenShotSeismicInterpretationLayer.Name;
                }
                else if (SelectedMultiScreenShotMode == "SeismicLines" && MultiScreenShotSeismicLineLayer != null)
                {
                    printPropDict["MultiScreenShotLayer"] = MultiScreenShotSeismicLineLayer.TocItemId;
                    printPropDict["MultiScreenShotLayerName"] = MultiScreenShotSeismicLineLayer.Name;
                }
                else if (SelectedMultiScreenShotMode == "MapSeriesIndexPolygons" && MultiScreenShotIndexPolygonsLayer != null)
                {
                    printPropDict["MultiScreenShotLayer"] = MultiScreenShotIndexPolygonsLayer.TocItemId;
                    printPropDict["MultiScreenShotLayerName"] = MultiScreenShotIndexPolygonsLayer.Name;
                }
                printPropDict["zoomOutFactor"] = ZoomOutFactor;
                printPropDict["UseInputFeatureGeometry"] = (SelectedMultiScreenShotGeometrySource == "InputFeatureGeometry" && SelectedOutputType != "File");
            }
            return printPropDict;
        }
        /// <summary>
        /// Sends the current properties to the web app's print preview, or a reset when preview is
        /// off. Most size and selection setters call it, so one user change can send several
        /// updates: a DPI change in mm mode sends one per changed pixel dimension. In multi mode
        /// the selected entry's object ID is added only when that mode's layer and an entry are
        /// both chosen.
        /// </summary>
        public void updatePrintPreview()
        {
            if (IsPreviewEnabled == false)
            {
                GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.RESET_ACTIVE_WINDOW_PRINT_PREVIEW_PROPERTIES);
                return;
            }
            var printPropDict = getPrintPropertiesDict();
            if (MultipleScreenShot)
            {
                if (SelectedMultiScreenShotMode == "SeismicInterpretation" && MultiScreenShotSeismicInterpretationLayer != null && SelectedMultiScreenShotListItem != null)
                {
                    printPropDict["MultiScreenShotObjectIds"] = new List<long> { SelectedMultiScreenShotListItem.ObjectId };
                }
                else if (SelectedMultiScreenShotMode == "SeismicLines" && MultiScreenShotSeismicLineLayer != null && SelectedMultiScreenShotListItem != null)
                {
                    printPropDict["MultiScreenShotObjectIds"] = new List<long> { SelectedMultiScreenShotListItem.ObjectId };
                }
                else if (SelectedMultiScreenShotMode == "MapSeriesIndexPolygons" && MultiScreenShotIndexPolygonsLayer != null && SelectedMultiScreenShotListItem != null)
                {
                    printPropDict["MultiScreenShotObjectIds"] = new List<long> { SelectedMultiScreenShotListItem.ObjectId };
                }
            }
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.SET_ACTIVE_WINDOW_PRINT_PREVIEW_PROPERTIES, printPropDict);
        }
        /// <summary>
        /// Derives pixel size from the size unit. In mm mode, 200×100 mm at 96 DPI gives
        /// 200·96/25.4 = 755.9, truncated to 755 by the int cast, and 377.95, truncated to 377. In
        /// CurrentView mode an 800×600 client with factor 2 gives 1600×1200. Any other unit keeps
        /// the typed pixels and unlocks their inputs. Each pixel setter fires its own notifications
        /// and preview update.
        /// </summary>
        private void updateSize()
        {
            if (SelectedSizeUnit == "mm")
            {
                SelectedWidthPX = (int)(SelectedWidthMM * SelectedResolutionDPI / 25.4);
                SelectedHeightPX = (int)(SelectedHeightMM * SelectedResolutionDPI / 25.4);
                IsPixelSizeEnabled = false;
            }
            else if (SelectedSizeUnit == "CurrentView")
            {
                SelectedWidthPX = (int)(_clientWidth * SelectedResolutionX);
                SelectedHeightPX = (int)(_clientheight * SelectedResolutionX);
                IsPixelSizeEnabled = false;
            }
            else
            {
                IsPixelSizeEnabled = true;
            }
        }

        /// <summary>
        /// Recomputes the stored Visibility properties from the current modes. The folder and file
        /// inputs show for File and both URL types, the same types _takeScreenshot gives
        /// outputFolder to; the scale input shows for every unit except mm. The selection label
        /// depends on _multiscreenshotlayerHasSelection, so it is current only after
        /// UpdateScreenShotList has run.
        /// </summary>
        private void UpdateVisibility()
        {
            AppendFeatureClassInputVisibility = SelectedOutputType == "AppendFeatureClassAttachment" || SelectedOutputType == "AppendFeatureClassURL" ? Visibility.Visible : Visibility.Collapsed;
            NewFeatureClassVisibility = SelectedOutputType == "NewFeatureClassAttachment" || SelectedOutputType == "NewFeatureClassURL" ? Visibility.Visible : Visibility.Collapsed;
            ToFileClassVisibility = SelectedOutputType == "File" || SelectedOutputType == "NewFeatureClassURL" || SelectedOutputType == "AppendFeatureClassURL" ? Visibility.Visible : Visibility.Collapsed;
            SizeMMVisibility = SelectedSizeUnit == "mm" ? Visibility.Visible : Visibility.Collapsed;
            SizeScaleVisibility = SelectedSizeUnit != "mm" ? Visibility.Visible : Visibility.Collapsed;
            ResolutionXVisibility = SelectedSizeUnit == "CurrentView" ? Visibility.Visible : Visibility.Collapsed;
            ZoomToLayerVisibility = SelectedViewExtent == "ZoomToLayer" ? Visibility.Visible : Visibility.Collapsed;
            MultiScreenShotLayerSelectionLabelVisibility = MultipleScreenShot && _multiscreenshotlayerHasSelection ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Activates the pane registered under _dockPaneID.
        /// </summary>
        internal static void Show()
        {
            // find the pane and activate it
            FrameworkApplication.DockPaneManager.Find(_dockPaneID).Activate();
        }
    }
}
