/*
 * Dock pane view model that gathers SEG-Y inputs, a cloud connection, an output folder, a sample
 * unit, trace-header overrides, a spatial reference and netCDF global metadata, then queues one
 * conversion per input file. Setting the selected SEG-Y path or connection re-reads the sample
 * interval and, for local paths, resets the output folder. ConvertExecute works out each output
 * .nc path under the chosen conflict rule, wraps each conversion in a closure and hands them all
 * to the job manager as one batch. RunConversion runs later inside those closures and reads the
 * pane's header fields, spatial reference and shared GlobalMeta as they are at that moment.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework;
using Cyvelio.GroundModel.Core;
using System.Net.Http;
using System.Net.Mail;
using System.Windows;
using Cyvelio.Services;
using ArcGIS.Desktop.Core.Geoprocessing;
using Cyvelio.Data.Services;
using Cyvelio.Services.Esri;
using System.Windows.Forms;
using Cyvelio.GroundModel.Core.NetCdf;
using Cyvelio.Data;
using Cyvelio.Models;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using System.Data.Common;
using Cyvelio.UI;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
 
namespace Cyvelio
{
  public class SegyToNetCdfDockpaneViewModel : DockPane
  {
    private const string _dockPaneID = "Cyvelio_SegyToNetCdfDockpane";
    /// <summary>
    /// Cached by Instance after the first lookup that finds the pane; stays null until then.
    /// </summary>
    private static SegyToNetCdfDockpaneViewModel _instance = null;
    /// <summary>
    /// Both services are resolved once, when the view model is constructed.
    /// </summary>
    private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();
    private readonly ILogger     _logger     = GroundModelCore.Resolve<ILogger>();

    ObservableCollection<string> _inputFileNames;
      public ObservableCollection<string> InputFileNames
      {
          get
          {
              return _inputFileNames;
          }
          set
          {
              SetProperty(ref _inputFileNames, value, () => InputFileNames);
          }
      }
    String _SelectedSegyData;
    public string SelectedSegyData
    {
      get
      {
            return _SelectedSegyData;
      }
      set
      {
        SetProperty(ref _SelectedSegyData, value, () => SelectedSegyData);
        // Either selection change re-runs the UI update, which does nothing until both the path
        // and the connection are set.
        UpdateUiFromSelection();
      }
    }
    ICloudConnectionConfig _selectedInputConnection;
    public ICloudConnectionConfig SelectedInputConnection
    {
      get
      {
        return _selectedInputConnection;
      }
      set
      {       
        SetProperty(ref _selectedInputConnection, value, () => SelectedInputConnection);
        UpdateUiFromSelection();
      }
    }
    /// <summary>
    /// For a local path such as C:\data\a.sgy, OutputFolder becomes C:\data, replacing any folder
    /// the user browsed to earlier; absolute URIs leave OutputFolder untouched.
    /// </summary>
    void UpdateUiFromSelection()
    {
      if (String.IsNullOrEmpty(SelectedSegyData))
        return;
      if (SelectedInputConnection == null)
        return;
      if (!Uri.IsWellFormedUriString(SelectedSegyData, UriKind.Absolute))
        OutputFolder = Path.GetDirectoryName(SelectedSegyData);

      // The sample interval is read again on every change of path or connection, using the
      // connection string of the selected connection.
      SampleInterval = SegyToVds.GetSampleInterval(SelectedSegyData, SelectedInputConnection.GetConnectionString());
    }
    private float _sampleInterval;
    public float SampleInterval
    {
      get { return _sampleInterval; }
      set { SetProperty(ref _sampleInterval, value, () => SampleInterval); }
    }
    private string _outputFolder;
    public string OutputFolder
    {
      get { return _outputFolder; }
      set { SetProperty(ref _outputFolder, value, () => OutputFolder); ; }
    }

    private SegySampleUnit _selectedSegySampleUnit;
    /// <summary>
    /// Lists every SegySampleUnit value so the view can bind a picker to it.
    /// </summary>
    public IEnumerable<SegySampleUnit> SegySampleUnitOptions
    {
      get { return Enum.GetValues(typeof(SegySampleUnit)).Cast<SegySampleUnit>(); }
    }
    public SegySampleUnit SelectedSegySampleUnit
    {
      get
      {
        return _selectedSegySampleUnit;
      }
      set
      {
        SetProperty(ref _selectedSegySampleUnit, value, () => SelectedSegySampleUnit);
      }
    }
    
    /// <summary>
    /// One metadata object is shared by all conversions this pane queues, and RunConversion writes
    /// into it.
    /// </summary>
    private NetCdfGlobalMeta _globalMeta;
    public NetCdfGlobalMeta GlobalMeta
    {
      get
      {
        return _globalMeta;
      }
      set
      {
        SetProperty(ref _globalMeta, value, () => GlobalMeta);
      }
    }
    public ICommand BrowseOutputFolderCommand { get; set; }
    public ICommand OpenInScannerCommand { get; set; }
    public ICommand ConvertCommand { get; set; }

    private ObservableCollection<HeaderFieldData> _headerFields;
    public ObservableCollection<HeaderFieldData> HeaderFields
    {
      get { return _headerFields; }
      set { SetProperty(ref _headerFields, value, () => HeaderFields); }   
    }
    public IEnumerable<ConflictResolutionOption> ConflictResolutionOptions
    {
      get { return Enum.GetValues(typeof(ConflictResolutionOption)).Cast<ConflictResolutionOption>(); }
    }
    private ConflictResolutionOption _selectedConflictResolutionOption;
    public ConflictResolutionOption SelectedConflictResolutionOption
    {
      get
      {
        return _selectedConflictResolutionOption;
      }
      set
      {
        SetProperty(ref _selectedConflictResolutionOption, value, () => SelectedConflictResolutionOption);
      }
    }
    private SpatialReferenceItem _selectedSpatialReferenceItem;
    public SpatialReferenceItem SelectedSpatialReferenceItem
    {
      get { return _selectedSpatialReferenceItem; }
      set { SetProperty(ref _selectedSpatialReferenceItem, value, () => SelectedSpatialReferenceItem); }
    }   

    /// <summary>
    /// Commands with a can-execute delegate are enabled only when their checks below pass.
    /// </summary>
    public SegyToNetCdfDockpaneViewModel()
    {
      BrowseOutputFolderCommand = new DelegateCommand(SelectOutputFolderExecute);
      OpenInScannerCommand = new DelegateCommand(OpenInScannerCmdExecute, OpenInScannerCmdCanExecute);
      ConvertCommand = new DelegateCommand(ConvertExecute, ConvertCanExecute);
      // Starts from the default 3D trace-header override list; rows with no name, offset or width
      // are ignored when converting.
      HeaderFields = new ObservableCollection<HeaderFieldData>( HeaderFieldData.DefaultOverrideTraceHeaders3D);
      GlobalMeta = new NetCdfGlobalMeta();
      // Defaults are milliseconds and overwrite, so an existing .nc file is replaced unless the
      // user picks another option.
      SelectedSegySampleUnit = SegySampleUnit.ms;
      SelectedConflictResolutionOption = ConflictResolutionOption.Overwrite;
    }
    /// <summary>
    /// Only reached when ConvertCanExecute passes, so InputFileNames, OutputFolder, the connection
    /// and the spatial reference are set at queue time.
    /// </summary>
    void ConvertExecute(object obj)
    {
      var message = $"Converting SEG-Y files: {string.Join(", ", InputFileNames)} to netCDF...";      
      _logger.LogInformation(message);

      // Callbacks and details are built in parallel, so entry i of one describes entry i of the
      // other.
      List<Func<TaskResult>> callbacks = new List<Func<TaskResult>>();
      List<string> details = new List<string>();

      // Get all the input and output filenames together.
      foreach (var segy in InputFileNames)
      {
        var fn = SeismicFeatureClassUtils.GetFileNameWithoutExtension(segy);

        string outputNc;
        // An absolute URI output folder is joined through CloudUtils; anything else is treated as
        // a local directory.
        if (Uri.IsWellFormedUriString(OutputFolder, UriKind.Absolute))
          outputNc = CloudUtils.GetSanitizedPath(OutputFolder, fn + ".nc");
        else
          outputNc = Path.Combine(OutputFolder, fn + ".nc");
        // Check for file conflicts.
        if (File.Exists(outputNc))
        {
          // Only taken when the first candidate output already exists on the local file system.
          switch (SelectedConflictResolutionOption)
          {
            case ConflictResolutionOption.Overwrite:
              _logger.LogWarning("Overwriting " + outputNc + "...");
              break;

            // A skipped file gets no callback or detail entry, so it is not counted in the job.
            case ConflictResolutionOption.Skip:
              _logger.LogWarning("File/Url " + outputNc + " exists, skipping.");
              continue;

            // Numbers the name until a free one is found: with line1.nc and line1(1).nc present, k
            // runs 1 then 2 and the output is line1(2).nc.
            case ConflictResolutionOption.KeepBoth:
              int k = 1;
              do
              {
                // The name is passed through GetFileNameWithoutExtension again, so any remaining
                // extension is dropped before the counter is added.
                string kthFilenameMod = Path.GetFileNameWithoutExtension(fn) + $"({k++}).nc";
                outputNc = Path.Combine(OutputFolder, kthFilenameMod);
              } 
              while (File.Exists(outputNc));
              _logger.LogWarning("Creating " + outputNc + " since vds data with same name exists...");
              break;

            // Returning here discards every callback built so far, so nothing at all is queued,
            // not even files handled before this one.
            case ConflictResolutionOption.Cancel:
              _logger.LogWarning("Cancelling VdsCopy Operation...");
              MessageBox.Show("Operation cancelled", "VdsCopy");
              return;
          }
        }
        // Each detail line pairs an input with its final output path, after any renaming above.
        details.Add(segy + " to " + outputNc + " conversion");
        // The closure captures this iteration's input and output paths, so each queued job
        // converts its own pair.
        string currentIter = segy;
        callbacks.Add(() => this.RunConversion(currentIter, outputNc));
      }

      // When every file was skipped, no job is queued and the message pane is not shown.
      if (callbacks.Count > 0)
      {
        _jobManager.Add(
          callbacks.ToArray(),
          "Segy2netCDF",
          $"Converting {callbacks.Count} segy files to {OutputFolder}",
          details.ToArray()
        );

        // If the message pane cannot be found, the job is still queued and only the activation is
        // skipped.
        DockPane pane = FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane");
        if (pane == null)
          return;

        pane.Activate();
      }
    }

    /// <summary>
    /// Maps the selected unit to the string used for the Z variable's units; any value other than m
    /// or ft gives ms.
    /// </summary>
    private string GetSegySampleUnit()
    {
      switch (SelectedSegySampleUnit)
      {
        case SegySampleUnit.m:
          return "m";
        case SegySampleUnit.ft:
          return "ft";
        case SegySampleUnit.ms:
        default:
          return "ms";
      }
    }

    /// <summary>
    /// Runs on the job manager's schedule, so it reads the pane's current settings, not those at
    /// the moment Convert was clicked.
    /// </summary>
    private TaskResult RunConversion(string inputSegy, string outputNc)
    {
      // Only rows with a name and a non-zero offset and width are sent to the converter, each in
      // its ToString form.
      List<string> overrideHeaders = HeaderFields.Where(hf => hf.HeaderName != null && hf.HeaderOffset != 0 && hf.HeaderWidth != 0)
                                                           .Select(hf => hf.ToString())
                                                           .ToList();

      // The spatial reference is built from the WKID of the selected item as it is when the job
      // runs.
      SpatialReference segySpatialReference = SpatialReferenceBuilder.CreateSpatialReference(SelectedSpatialReferenceItem.Wkid);
    
      // Title always becomes the input file name; the fields below are filled only when null.
      GlobalMeta.Title = Path.GetFileNameWithoutExtension(inputSegy);
      // Add NetCdfMeta defaults
      GlobalMeta.Institution = GlobalMeta.Institution ?? "";
      // The ?? defaults fill only null fields, and the object is shared, so a Source or History
      // set by one run stays for later runs on this pane.
      GlobalMeta.Source = GlobalMeta.Source ?? inputSegy;
      GlobalMeta.History = GlobalMeta.History ?? "Converted from SEG-Y file " + inputSegy + " to netCDF data using Cyvelio GroundModel";
      GlobalMeta.Comment = GlobalMeta.Comment ?? "";

      // Inline number is given as the primary key, and X and Y are labelled in metres whatever the
      // selected sample unit.
      SegyToNetCdf importer = new SegyToNetCdf(
        inputSegy,
        outputNc,
        SelectedInputConnection.GetConnectionString(),
        primaryKey: "inlinenumber")
      {
        GlobalMeta = GlobalMeta,
        XMeta = new NetCdfVariableMeta()
        {
          LongName = "X Coordinate",
          StandardName = "projection_x_coordinate",
          Units = "m"
        },
        YMeta = new NetCdfVariableMeta()
        {
          LongName = "Y Coordinate",
          StandardName = "projection_y_coordinate",
          Units = "m"
        },
        ZMeta = new NetCdfVariableMeta()
        {
          LongName = "Z Coordinate",
          StandardName = "depth",
          Units = GetSegySampleUnit()
        },
        DataMeta = new NetCdfVariableMeta()
        {
          LongName = "Data",
          StandardName = "data"
        }
      };

      // The converter's boolean result picks both the message and the success flag of the returned
      // TaskResult.
      bool flag = importer.Convert(segySpatialReference, overrideHeaders.ToArray());

      String outputMsg = flag ? ("netCDF file " + outputNc + " created successfully.") : 
                                ("SEGY data " + inputSegy + " import failed.");

      return new TaskResult(flag, outputMsg);
    }

    /// <summary>
    /// Enables Convert only with at least one input, an output folder, a connection and a spatial
    /// reference; the sample unit and header rows are not checked.
    /// </summary>
    private bool ConvertCanExecute(object arg)
    {
      if (InputFileNames == null || InputFileNames.Count == 0)
        return false;
      
      if (string.IsNullOrEmpty(OutputFolder))
        return false;
      
      if (SelectedInputConnection == null)
        return false;

      if (SelectedSpatialReferenceItem == null)
        return false;    
      return true;
    }
    /// <summary>
    /// The folder is changed only when the dialog returns OK; cancelling keeps the previous
    /// OutputFolder.
    /// </summary>
    void SelectOutputFolderExecute(object obj)
    {
      System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
      folderBrowserDialog.ShowNewFolderButton = true;
      if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
          OutputFolder = folderBrowserDialog.SelectedPath;      
    }  
    /// <summary>
    /// Enabled by the input list being non-empty, although the scanner is given SelectedSegyData
    /// rather than the list.
    /// </summary>
    bool OpenInScannerCmdCanExecute(Object arg)
    {
      return InputFileNames != null && InputFileNames.Count > 0;
    }

    /// <summary>
    /// The scanner must already be open; this command hands it the selected file and connection but
    /// never creates one.
    /// </summary>
    void OpenInScannerCmdExecute(object obj)
    {
      SEGYScannerViewModel scanner = SEGYScannerViewModel.Instance;
      if (scanner == null)
      {
        MessageBox.Show("Please open a Seismic Scanner", "Cyvelio", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      scanner.SetSEGYFilename(SelectedSegyData, SelectedInputConnection);
      scanner.Activate();
    }
    /// Returns the Instance of the Pane, opened by the ShowButton.
    ///      
    public static SegyToNetCdfDockpaneViewModel Instance
    {
      get
      {
        // A failed lookup leaves _instance null, so the next access tries the dock pane manager
        // again.
        if (_instance == null)
        {
          // Find the DockPane containing this view model. The instance of the DockPane will be created at this time.
          _instance = FrameworkApplication.DockPaneManager.Find(_dockPaneID) as SegyToNetCdfDockpaneViewModel;
        }
        return _instance;
      }
    }
    /// Show the DockPane.
    ///      
    internal static void Show()
    {
      //get the instance of the dockpane view model
      SegyToNetCdfDockpaneViewModel dp = Instance;

      //if it exists, activate it.
      dp?.Activate();
    }

  }

  /// Button implementation to show the DockPane.
  /// 
  public class SegyToNetCdfDockpane_ShowButton : ArcGIS.Desktop.Framework.Contracts.Button
  {
    /// <summary>
    /// Does nothing when the pane cannot be found, because Show activates it only if Instance is
    /// not null.
    /// </summary>
    protected override void OnClick()
    {
      SegyToNetCdfDockpaneViewModel.Show();
    }
  }  
}
