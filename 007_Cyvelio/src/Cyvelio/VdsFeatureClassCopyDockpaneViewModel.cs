/*
 * Drives a dock pane that copies a feature class into a chosen geodatabase, then queues jobs that
 * copy each VDS volume named in its URL field to an output folder or cloud location. Choosing a
 * feature class reads its first URL to guess the source connection. Choosing a database derives a
 * free target name. Picking an output folder guesses or forces the destination connection. The
 * copy command checks for an existing target, asks before overwriting, copies the feature class,
 * reads back each row's id and URL, and hands one job per usable row to the job manager. Each job
 * copies one volume, then either rewrites that row's URL or deletes the row.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio.Services;
using Cyvelio.UI;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Cyvelio.Models;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGIS.Core.Internal.CodeGeneration;
using ArcGIS.Desktop.Editing;
using ArcGIS.Core.Data;

namespace Cyvelio;

public class VdsFeatureClassCopyDockPaneViewModel : DockPane
{
    private const string DockPaneId = "Cyvelio_VdsFeatureClassCopyDockPane";

    /// <summary>
    /// Filled by Instance after the first successful lookup through the dock pane manager.
    /// </summary>
    private static VdsFeatureClassCopyDockPaneViewModel? _instance;
    private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();
    private readonly ICloudConnectionService _cloudConnectionService;
    private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();
    public ICommand NewConnectionCmd { get; set; }
    public ICommand VdsFeatureClassCopyCommand { get; set; }
    public ICommand BrowseOutputFolderCommand { get; set; }

    public VdsFeatureClassCopyDockPaneViewModel()
    {
        _cloudConnectionService = GroundModelCore.Resolve<ICloudConnectionService>();
        // This subscription keeps both connection lists in step with the service;
        // RefreshConnections replaces the collections rather than editing them.
        _cloudConnectionService.ServiceChanged += RefreshConnections;
        BrowseOutputFolderCommand = new DelegateCommand(SelectOutputFolderExecute);
        NewConnectionCmd = new DelegateCommand(NewConnectionCmdExecute);
        VdsFeatureClassCopyCommand = new RelayCommand(VdsFeatureClassCopyCmdExecute, VdsFeatureClassCopyCmdCanExecute);
        // Source and destination lists are separate collections over the same connection values,
        // so each can be bound and replaced on its own.
        SourceConnections = new ObservableCollection<ICloudConnectionConfig>(_cloudConnectionService.Connections.Values);
        DestinationConnections = new ObservableCollection<ICloudConnectionConfig>(_cloudConnectionService.Connections.Values);
        // Both pickers start enabled; a picker switches off only when a File-provider connection
        // is selected in it.
        IsSourceConnectionEnabled = true;
        IsDestinationConnectionEnabled = true;
    }

    private ProInputItem? _selectedFeatureClassItem;
    public ProInputItem? SelectedFeatureClassItem
    {
        get => _selectedFeatureClassItem;
        set
        {
            SetProperty(ref _selectedFeatureClassItem, value, () => SelectedFeatureClassItem);
            // Started without awaiting, so the setter returns at once and the source connection
            // may change later when the lookup completes.
            UpdateSourceConnectionAsync();
        }
    }

    /// <summary>
    /// Reads the URL field on the QueuedTask and uses only the first row's value; with three rows,
    /// the source connection is guessed from row one's URL. No rows, a null value or an exception
    /// leave the current source connection unchanged, and an exception is logged.
    /// </summary>
    private async Task UpdateSourceConnectionAsync()
    {
        if (SelectedFeatureClassItem is null)
            return;
        try
        {
            var values = await QueuedTask.Run(() => FeatureClassUtils.GetFieldValues(SelectedFeatureClassItem, "URL"));
            if (values.Count <= 0) return;
            var url = values.First().Item2?.ToString();
            if (url is null) return;
            SelectedSourceConnection = CloudUtils.GuessCloudConnectionConfigFromUrl(url, SourceConnections);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read URL field from selected feature class");
        }
    }

    private DatabaseItem? _selectedDatabaseItem;
    public DatabaseItem? SelectedDatabaseItem
    {
        get => _selectedDatabaseItem;
        set
        {
            SetProperty(ref _selectedDatabaseItem, value, () => SelectedDatabaseItem);
            // The target name is derived only when a feature class is already selected, so
            // choosing the database first leaves TargetFeatureClass empty until the database is
            // chosen again.
            UpdateTargetFeatureClassAsync(value);
        }
    }

    private async Task UpdateTargetFeatureClassAsync(DatabaseItem? item)
    {
        if (item is null || SelectedFeatureClassItem is null)
            return;
        try
        {
            // The name is made unique against the database at selection time; the copy command
            // still checks for an existing feature class before writing.
            TargetFeatureClass = await QueuedTask.Run(() => FeatureClassUtils.GetUniqueFeatureClassName(item!.Path, SelectedFeatureClassItem!.Name));

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to determine target feature class name");
        }
    }

    private string? _outputFolder;
    public string? OutputFolder
    {
        get => _outputFolder;
        set
        {
            _outputFolder = value;
            // The guess runs before the change notification; a match replaces the destination
            // connection, and a null result leaves it as it was.
            var cfg = CloudUtils.GuessCloudConnectionConfigFromUrl(value, DestinationConnections);
            if(cfg!=null)
                SelectedDestinationConnection = cfg;
            NotifyPropertyChanged(() => OutputFolder);
        }
    }

    private string? _targetFeatureClass;
    public string? TargetFeatureClass
    {
        get => _targetFeatureClass;
        set
        {
            _targetFeatureClass = value;
            NotifyPropertyChanged(() => TargetFeatureClass);
        }
    }

    private ObservableCollection<ICloudConnectionConfig>? _sourceConnections;
    public ObservableCollection<ICloudConnectionConfig>? SourceConnections
    {
        get => _sourceConnections;
        set
        {
            _sourceConnections = value;
            NotifyPropertyChanged(() => SourceConnections);
        }
    }

    private ICloudConnectionConfig? _selectedSourceConnection;
    public ICloudConnectionConfig? SelectedSourceConnection
    {
        get => _selectedSourceConnection;
        set
        {
            // A value that is the same instance as the current destination is ignored outright: no
            // field change, no enabled-state update and no notification.
            if (value != _selectedDestinationConnection)
            {
                _selectedSourceConnection = value;
                // Disabled for File-provider connections; null leaves the picker enabled because
                // null?.Provider does not equal File.
                IsSourceConnectionEnabled = !(value?.Provider == CloudProvider.File);
                NotifyPropertyChanged(() => SelectedSourceConnection);
            }
        }
    }

    private ObservableCollection<ICloudConnectionConfig>? _destinationConnections;
    public ObservableCollection<ICloudConnectionConfig>? DestinationConnections
    {
        get => _destinationConnections;
        set
        {
            _destinationConnections = value;
            NotifyPropertyChanged(() => DestinationConnections);
        }
    }
    private ICloudConnectionConfig? _selectedDestinationConnection;
    public ICloudConnectionConfig? SelectedDestinationConnection
    {
        get => _selectedDestinationConnection;
        set
        {
            _selectedDestinationConnection = value;
            // Same File-provider rule as the source picker, but this setter accepts any value,
            // including the current source.
            IsDestinationConnectionEnabled = !(value?.Provider == CloudProvider.File);
            NotifyPropertyChanged(() => SelectedDestinationConnection);
        }
    }
    private bool _isDestinationConnectionEnabled;
    public bool IsDestinationConnectionEnabled
    {
        get => _isDestinationConnectionEnabled;
        set
        {
            _isDestinationConnectionEnabled = value;
            NotifyPropertyChanged(() => IsDestinationConnectionEnabled);
        }
    }
    private bool _isSourceConnectionEnabled;
    public bool IsSourceConnectionEnabled
    {
        get => _isSourceConnectionEnabled;
        set
        {
            _isSourceConnectionEnabled = value;
            NotifyPropertyChanged(() => IsSourceConnectionEnabled);
        }
    }

    private void SelectOutputFolderExecute(object obj)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            OutputFolder = dialog.SelectedPath;
            // Runs after the OutputFolder setter, so any connection it guessed is replaced by the
            // first File-provider connection; Enumerable.First throws if the list has none.
            SelectedDestinationConnection =
                DestinationConnections.First(conn => conn.Provider == CloudProvider.File);
        }
    }

    private void RefreshConnections(object? sender, ServiceChangedEventArgs e)
    {
        // New collections replace the old ones, so bindings refresh through the property
        // notifications; the selected connections are not reset.
        SourceConnections = new ObservableCollection<ICloudConnectionConfig>(_cloudConnectionService.Connections.Values);
        DestinationConnections = new ObservableCollection<ICloudConnectionConfig>(_cloudConnectionService.Connections.Values);
    }

    /// <summary>
    /// All six inputs must be set, and the target name and output folder must also be non-empty.
    /// </summary>
    private bool VdsFeatureClassCopyCmdCanExecute()
    {
        if (SelectedFeatureClassItem is null)
            return false;

        if (SelectedDatabaseItem is null)
            return false;

        if (SelectedSourceConnection is null)
            return false;

        if (SelectedDestinationConnection is null)
            return false;

        if(string.IsNullOrEmpty(TargetFeatureClass))
            return false;

        if (string.IsNullOrEmpty(OutputFolder))
            return false;

        return true;
    }

    private async void VdsFeatureClassCopyCmdExecute()
    {
        // Existence is checked on the QueuedTask; a true result leads to the overwrite prompt.
        var flag = await QueuedTask.Run(() => FeatureClassUtils.Exists(SelectedDatabaseItem!.Path, TargetFeatureClass!));
        if (flag)
        {
            var result = ConfirmAction.ShowConfirmationDialog($"Feature class {TargetFeatureClass} already exists in {SelectedDatabaseItem!.Name}. Do you want to overwrite it?");
            // Declining leaves the existing feature class untouched and queues nothing.
            if (result == false)
                return;
            
            // If the deletion fails, the command logs and stops, so no copy is attempted over the
            // old feature class.
            if (!await QueuedTask.Run(() => FeatureClassUtils.DeleteFeatureClass(SelectedDatabaseItem!.Path, TargetFeatureClass!)))
            {
                _logger.LogError("Failed to delete existing feature class.");
                
                return;
            }

            _logger.LogInformation("Existing feature class deleted.");
        }

        _logger.LogInformation("Copying feature class to target file geodatabase");
        // The copy and the readback share one QueuedTask; a failed copy yields null, which is
        // turned into an error box below.
        var inFeatures = await QueuedTask.Run(() =>
        {
            var (result, error) = FeatureClassUtils.CopyFeatureClassAsync(SelectedFeatureClassItem!, SelectedDatabaseItem!.Path, TargetFeatureClass!,true);
            if (!result)
            {
                _logger.LogError("Failed to copy feature class: {Error}", error);
                return null;
            }

            // Reads the URL field from the new copy, not the source, so each Item1 is the id of a
            // copied row that RunCopy later updates or deletes.
            return FeatureClassUtils.GetFieldValues(
                new ProInputItem("", SelectedDatabaseItem!.Path, TargetFeatureClass!),
                "URL",null);
        });
        if (inFeatures == null)
        {
            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Failed to copy feature class. Check the log for details.", "Error");
            return;
        }

        _logger.LogInformation("VDS data copying...");

        var jobs = new List<Func<TaskResult>>();
        var descriptions = new List<string>();
        // Connection strings and the target are taken once, so every job uses the connections and
        // the feature class selected at queue time.
        var databasePath = SelectedDatabaseItem!.Path;
        var featureClassName = TargetFeatureClass!;
        var sourceConnection = SelectedSourceConnection == null ? "": SelectedSourceConnection.GetConnectionString() ;
        var destinationConnection = SelectedDestinationConnection == null ? "": SelectedDestinationConnection.GetConnectionString();
        foreach (var vdsInFeature in inFeatures)
        {
            // A null field value ends up null or empty here, and the check below rejects it.
            var sourceVds = Convert.ToString(vdsInFeature.Item2);
            var fileName = CloudUtils.ExtractNameFromPathOrUrl(sourceVds);
            // An OutputFolder that is a well-formed absolute URI is joined through
            // CloudUtils.GetSanitizedPath; any other value goes through Path.Combine with the
            // extracted file name.
            var outputVds = Uri.IsWellFormedUriString(OutputFolder, UriKind.Absolute) ? CloudUtils.GetSanitizedPath(OutputFolder!, fileName) : Path.Combine(OutputFolder!, fileName);
            if (string.IsNullOrEmpty(sourceVds) || string.IsNullOrEmpty(outputVds))
            {
                _logger.LogError("Invalid VDS data");
                // A skipped row is neither updated nor deleted, so it keeps the URL it had in the
                // source.
                continue;

            }

            _logger.LogInformation("Copying VDS data " + sourceVds + " to " + outputVds);

            // Each lambda captures that iteration's variables, so every job copies exactly its own
            // row's volume and updates or deletes that row.
            jobs.Add(() => RunCopy(sourceVds, sourceConnection, outputVds, destinationConnection, databasePath, featureClassName, vdsInFeature.Item1));
            // descriptions stays index-aligned with jobs because both are added in the same
            // iteration.
            descriptions.Add($"copy {sourceVds} to {outputVds}");
        }

        // When every row was skipped, nothing is queued and the message pane is not activated.
        if (jobs.Count<=0)
            return;
        _jobManager.Add(jobs.ToArray(), "VdsCopy", "Copy vds data to " + OutputFolder, descriptions.ToArray());

        // Activates the message pane only if the dock pane manager finds it.
        FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane")?.Activate();
    }

    /// <summary>
    /// Runs as a queued job. On success the row's URL is set to the new location; on failure the
    /// row is deleted, so the copy lists only volumes that arrived.
    /// </summary>
    private TaskResult RunCopy(string sourceVds, string sourceConnection, string outputVds, string destinationConnection, string databasePath, string featureClassName, long featureId, IProgress<int> progress = null)
    {
        // Location and connection string are built separately for each side, so source and
        // destination can use different providers.
        var (inLocation, inSpecifyConnectionString) = CloudUtils.BuildVdsUrlAndConnectionString(sourceVds, sourceConnection);
        var (outLocation, outSpecifyConnectionString) = CloudUtils.BuildVdsUrlAndConnectionString(outputVds, destinationConnection);
        var runningResult = OpenVDSInterop.OpenVDSUtils.VdsCopy(inLocation, outLocation, inSpecifyConnectionString, outSpecifyConnectionString);
        if (runningResult.isSuccess)
        {
            // On success, the row's URL is pointed at outputVds, the path built in the copy
            // command.
            LayerUtils.UpdateFieldAsync(databasePath, featureClassName, featureId, "URL", outputVds);
        }
        else
            QueuedTask.Run(() =>
            {
                var inFeature = new ProInputItem(featureClassName, databasePath, featureClassName);
                FeatureClassUtils.DeleteFeature(inFeature, featureId);
            }).Wait();
        var summary = runningResult.isSuccess
            ? $"VDS file {sourceVds} copied to {outputVds} successfully."
            : $"VDS data {sourceVds} copied failed: {runningResult.errorOrResult}.";
        _logger.LogInformation(summary);


        // The job manager receives the success flag and the same summary that was logged.
        return new TaskResult(runningResult.isSuccess, summary);


    }

    private void NewConnectionCmdExecute(object obj)
    {
        var userControl = new CloudLoginDialog();
        userControl.ShowDialog();
        if (userControl.DialogResult != true)
            return;
        // The string "NewConnectionForSource" as command parameter sets the source, and any other
        // value sets the destination, using the last entry of the service's connection values. A
        // source equal to the current destination is ignored by its setter.
        if (obj as string == "NewConnectionForSource")
            SelectedSourceConnection = _cloudConnectionService.Connections.Values.LastOrDefault();
        else
            SelectedDestinationConnection = _cloudConnectionService.Connections.Values.LastOrDefault();
    }

    /// <summary>
    /// Looked up through the dock pane manager on first use and cached; a failed lookup leaves
    /// _instance null, so the next access looks again.
    /// </summary>
    public static VdsFeatureClassCopyDockPaneViewModel? Instance =>
        _instance ??= FrameworkApplication.DockPaneManager.Find(DockPaneId) as VdsFeatureClassCopyDockPaneViewModel;

    internal static void Show()
    {
        
        // Does nothing when the pane cannot be found.
        Instance?.Activate();
    }
}

/// <summary>
/// Button whose click only activates the copy dock pane.
/// </summary>
internal class VdsFeatureClassCopyDockPane_ShowButton : Button
{
    protected override void OnClick()
    {
        VdsFeatureClassCopyDockPaneViewModel.Show();
        
    }
}
