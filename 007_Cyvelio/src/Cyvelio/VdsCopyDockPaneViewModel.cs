/*
 * Runs the VDS copy pane: the user picks source VDS URLs, a source and a destination connection,
 * an output folder and a conflict rule, and one copy task per source is queued on the job manager.
 * VdsCopyCommandCanExecute enables the command only when every source URL and the output folder
 * match the schemes of the chosen connections. VdsCopyCommandExecute then builds each target path,
 * warns at most once about a cross-region S3 upload, applies the conflict rule and turns each pair
 * into OpenVDS URL and connection strings. The queued closures later call RunCopy, which performs
 * the copy and logs the outcome. Choosing a source URL also resets OutputFolder to that source's
 * folder.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using Cyvelio.Models;
using Cyvelio.Services;
using Cyvelio.UI;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.ObjectModel;

namespace Cyvelio
{
    internal class VdsCopyDockPaneViewModel : DockPane
    {
        /// <summary>
        /// Pane id that Instance looks up through the dock pane manager.
        /// </summary>
        private const string _dockPaneID = "Cyvelio_VdsCopyDockPane";
        /// <summary>
        /// Cached pane instance, filled on the first successful lookup in Instance.
        /// </summary>
        private static VdsCopyDockPaneViewModel instance = null;

        /// <summary>
        /// Services are resolved from GroundModelCore when the view model is built and kept for its
        /// lifetime.
        /// </summary>
        private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();
        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();
        private readonly ICloudConnectionService _cloudConnectionService = GroundModelCore.Resolve<ICloudConnectionService>();

        public VdsCopyDockPaneViewModel()
        {
            // Connections builds a new list on each read, so raising its change whenever the
            // connection service changes makes bound pickers reload the saved connections.
            _cloudConnectionService.ServiceChanged += (_, _) => NotifyPropertyChanged(nameof(Connections));
            // Overwrite is the default rule until the user picks another.
            SelectedConflictResolutionOption = ConflictResolutionOption.Overwrite;
            // The command's enabled state comes from VdsCopyCommandCanExecute.
            VdsCopyCommand = new DelegateCommand(VdsCopyCommandExecute, VdsCopyCommandCanExecute);
        }
        /// <summary>
        /// Scheme rules: file needs a Local connection, https an Azure account or container, s3
        /// AwsS3. Relative paths and any other scheme never match.
        /// </summary>
        private bool IsUrlAndConnectionMatching(string url, ICloudConnectionConfig connection)
        {
            // if connection is null, can't do anything
            if (connection == null)
            {
                // Without a connection the command cannot run, so no URL matches.
                return false;
            }
            // if Data url is actually just a local path
            if (IsLocalData(url))
            {
                // for a non-local connection, no match
                if (connection.Provider != CloudProvider.Local)
                {
                    return false;
                }
            }
            // Only absolute URIs reach the scheme switch; anything that fails to parse as absolute
            // is rejected here.
            bool isUrl = Uri.TryCreate(url, UriKind.Absolute, out var uriResult);
            // no match if not an url
            if (!isUrl)
            {
                return false;
            }
            switch (uriResult.Scheme.ToLower())
            {
                case "file":
                    return connection.Provider == CloudProvider.Local;
                case "https":
                    return connection.Provider == CloudProvider.Azure || connection.Provider == CloudProvider.AzureBlobContainer;
                case "s3":
                    return connection.Provider == CloudProvider.AwsS3;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks run in order and the first failure disables the command: sources present, both
        /// connections chosen, each source matching the source connection, then a usable output
        /// folder matching the destination connection.
        /// </summary>
        private bool VdsCopyCommandCanExecute(object arg)
        {
            // require data
            if (SourceVdsUrls == null || SourceVdsUrls.Count == 0)
            {
                return false;
            }

            // require source and target connection supplied
            if (SelectedSourceConnection == null || SelectedDestinationConnection == null)
            {
                return false;
            }

            // A single source whose scheme does not fit the source connection disables the whole
            // copy.
            foreach (var sourceVdsUrl in SourceVdsUrls)
            {
                // check if source in same provider as source connection
                var isOkSource = IsUrlAndConnectionMatching(sourceVdsUrl, SelectedSourceConnection);
                if (!isOkSource)
                {
                    return false;
                }
            }

            // check if target folder exists (for local) and is non-empty and matches url/connection (for cloud)
            if (String.IsNullOrEmpty(OutputFolder))
            {
                return false;
            }
            // A local output folder must already exist as a directory; a well-formed absolute URI
            // is accepted without an existence check and is only matched against the destination
            // connection below.
            bool isOutputFolderUrl = Uri.IsWellFormedUriString(OutputFolder, UriKind.Absolute);
            if (!isOutputFolderUrl && !Directory.Exists(OutputFolder))
            {
                return false;
            }

            // check if target is in the same cloud provider as target connection supplied
            var isOkTarget = IsUrlAndConnectionMatching(OutputFolder, SelectedDestinationConnection);
            if (!isOkTarget)
            {
                return false;
            }

            return true;
        }
        private string ExtractNameFromPathOrUrl(string url)
        {
            bool isUrl = Uri.IsWellFormedUriString(url, UriKind.Absolute);
            if (isUrl)
            {
                var s = url.Split('/');
                // Dropping empty segments lets a trailing slash still yield the last real name.
                s = Array.FindAll(s, s => !string.IsNullOrWhiteSpace(s));
                if (s.Length == 0)
                {
                    // Fallback when every segment is empty.
                    return "unnamed.vds";
                }
                return Path.GetFileNameWithoutExtension(s.Last()) + ".vds";
            }
            return Path.GetFileName(url);
        }

        /// <summary>
        /// Relies on both selected connections being non-null, which VdsCopyCommandCanExecute
        /// requires before the command runs.
        /// </summary>
        private bool IsCrossRegionOperation(string url)
        {
            var connection = SelectedDestinationConnection;
            // no need if destination is local
            if (connection.Provider == CloudProvider.Local)
            {
                return false;
            }

            // only checked when copying local data to aws s3
            bool isAwsTarget = connection.Provider == CloudProvider.AwsS3;
            // Only a local source uploaded to S3 is checked; every other pair returns false.
            bool isLocalSource = SelectedSourceConnection.Provider == CloudProvider.Local;
            if (isAwsTarget && isLocalSource)
            {
                // If the factory does not return an S3 provider, the check is skipped and no
                // warning is shown.
                var provider = DataProviderFactory.BuildDataProvider(connection) as DataProviderS3;
                if (provider != null)
                {
                    // The bucket named in the target URL is compared with the region of the
                    // destination connection.
                    var url_region = provider.GetBucketRegion(url);
                    // S3 reports no location for a bucket in us-east-1.
                    if (url_region == string.Empty)
                        url_region = "us-east-1";
                    var conn_region = provider.GetRegion();
                    // Example: a bucket in eu-west-1 with a connection set to us-east-1 differ, so
                    // the copy counts as cross-region.
                    if (url_region != conn_region)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Decides by the form of OutputFolder, not of the argument: a local folder checks the file
        /// system, a URL folder asks a provider built from the destination connection.
        /// </summary>
        private bool IsTargetExisting(string fileOrUrl)
        {
            bool isOutputFolderUrl = Uri.IsWellFormedUriString(OutputFolder, UriKind.Absolute);
            if (!isOutputFolderUrl)
            {
                return File.Exists(fileOrUrl);
            }
            else
            {
                var connection = SelectedDestinationConnection;
                var provider = DataProviderFactory.BuildDataProvider(connection);
                // When no provider can be built, the target is treated as absent.
                return provider != null && provider.IsExisting(fileOrUrl);
            }
        }
        /// <summary>
        /// Builds every task first and submits them as one job after the loop, so a cancel or a
        /// declined warning leaves nothing queued, including sources already processed.
        /// </summary>
        private void VdsCopyCommandExecute(object obj)
        {
            var message = $"Copying {this.SourceVdsUrls.Count} Vds files to {this.OutputFolder}...";
            _logger.LogInformation(message);

            // Tasks and descriptions are filled in step, so index i of one describes index i of
            // the other.
            var taskFunctions = new List<Func<TaskResult>>();
            var descriptions = new List<string>();

            // Makes the cross-region prompt appear at most once per run.
            bool crossRegionWarned = false;

            foreach (var sourceVds in this.SourceVdsUrls)
            {
                var vdsFileName = ExtractNameFromPathOrUrl(sourceVds);
                // URL targets are built with CloudUtils.GetSanitizedPath and local targets with
                // Path.Combine. The KeepBoth branch must build them the same way.
                var vdsFileOutputPath = Uri.IsWellFormedUriString(OutputFolder, UriKind.Absolute) ? CloudUtils.GetSanitizedPath(OutputFolder, vdsFileName) : Path.Combine(OutputFolder, vdsFileName);

                // Empty entries are skipped rather than queued.
                if (String.IsNullOrEmpty(sourceVds) || String.IsNullOrEmpty(vdsFileOutputPath))
                {
                    continue;
                }

                // Declining the warning ends the run before anything is submitted.
                if (!crossRegionWarned && IsCrossRegionOperation(vdsFileOutputPath))
                {
                    if (!ConfirmAction.ShowConfirmationDialog("WARNING: This is a cross-region operation. Data transfer costs may apply.", "Cyvelio"))
                    {
                        _logger.LogWarning("Cross-region operation cancelled.");
                        return;
                    }
                    crossRegionWarned = true;
                }

                _logger.LogInformation($"Copying {sourceVds} to {vdsFileOutputPath}...");

                // Which conflict rule applies only matters when the computed target already
                // exists.
                if (IsTargetExisting(vdsFileOutputPath))
                {
                    switch (SelectedConflictResolutionOption)
                    {
                        // Overwrite keeps the same target path and lets OpenVDS write over it.
                        case ConflictResolutionOption.Overwrite:
                            _logger.LogWarning($"File/Url {vdsFileOutputPath} exists, overwriting...");
                            break;
                        case ConflictResolutionOption.Skip:
                            _logger.LogWarning($"File/Url {vdsFileOutputPath} exists, skipping...");
                            continue;
                        case ConflictResolutionOption.KeepBoth:
                            // Matches a name ending in "(n)", capturing the base and the number.
                            var re = new Regex(@"^(.*)\((\d+)\)$");
                            // The new name is built from the source path's name and extension, not
                            // from vdsFileName.
                            string nameWithoutExt = Path.GetFileNameWithoutExtension(sourceVds);
                            string ext = Path.GetExtension(sourceVds);

                            // Example: source "survey.vds" tries "survey(1).vds", then
                            // "survey(2).vds" and so on; source "survey (2).vds" starts at
                            // "survey(2).vds", because Trim drops the space before the bracket.
                            int count = 1;
                            var match = re.Match(nameWithoutExt);

                            if (match.Success)
                            {
                                nameWithoutExt = match.Groups[1].Value.Trim();
                                count = int.Parse(match.Groups[2].Value);
                            }
                            do
                            {
                                var pathNew = nameWithoutExt + $"({count})" + ext;

                                // The renamed target is built the same way as the first target, so
                                // the existence check and the copy use the same form of path.
                                vdsFileOutputPath = Uri.IsWellFormedUriString(OutputFolder, UriKind.Absolute) ? CloudUtils.GetSanitizedPath(OutputFolder, pathNew) : Path.Combine(OutputFolder, pathNew);
                                count++;
                            } while (IsTargetExisting(vdsFileOutputPath));
                            _logger.LogWarning($"Creating {vdsFileOutputPath} since {sourceVds} exists...");
                            break;
                        // Cancel drops the whole run and informs the user with a message box.
                        case ConflictResolutionOption.Cancel:
                            _logger.LogWarning("Cancelling VdsCopy Operation...");
                            MessageBox.Show("Operation cancelled", "VdsCopy");
                            return;
                    }
                }

                // A missing connection yields an empty connection string.
                var sourceConnectionString = this.SelectedSourceConnection == null ? "" : this.SelectedSourceConnection.GetConnectionString();
                var destinationConnectionString = this.SelectedDestinationConnection == null ? "" : this.SelectedDestinationConnection.GetConnectionString();

                // point local data to vds by prepending schema (keep existing), such as https://whatever.azure.net/file/xxx.vds, file:///localFile.vds
                // without schema it's local path, by default OpenVDS treats as local file
                var (source, sourceVdsConnection) = CloudUtils.BuildVdsUrlAndConnectionString(sourceVds, sourceConnectionString);

                var (target, targetVdsConnection) = CloudUtils.BuildVdsUrlAndConnectionString(vdsFileOutputPath, destinationConnectionString);

                // source, target and both connection strings are declared inside the loop, so each
                // closure keeps its own pair for when the job manager runs it.
                taskFunctions.Add(() => { return RunCopy(source, target, sourceVdsConnection, targetVdsConnection); });
                descriptions.Add($"copy {source} to {target}");
            }

            // If every source was skipped, no job is created and the message pane stays as it is.
            if (taskFunctions.Count > 0)
            {
                // The job title counts all selected sources, including any skipped.
                _jobManager.Add(taskFunctions.ToArray(), "VdsCopy", $"Copy {SourceVdsUrls.Count} VDS Data to {OutputFolder}", descriptions.ToArray());

                // Brings the message pane forward so the user can follow the job's log.
                var pane = FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane");
                pane?.Activate();
            }
        }

        /// <summary>
        /// Runs OpenVDS's VdsCopy for one pair, logs success as information and failure as an error
        /// with the returned text, and returns that same message in the TaskResult for the job
        /// manager.
        /// </summary>
        private TaskResult RunCopy(string source, string target, string sourceVdsConnection, string targetVdsConnection, IProgress<int> progress = null)
        {
            var result = OpenVDSInterop.OpenVDSUtils.VdsCopy(source, target, sourceVdsConnection, targetVdsConnection);
            string outputString = result.isSuccess ? $"VDS file {target} copied successfully." : $"VDS data {source} copy failed: {result.errorOrResult}.";
            if (result.isSuccess)
            {
                _logger.LogInformation(outputString);
            }
            else
            {
                _logger.LogError(outputString);
            }
            return new TaskResult(result.isSuccess, outputString);
        }

        #region Binding Properties

        /// <summary>
        /// Backing fields for the bound properties below.
        /// </summary>
        private ConflictResolutionOption _selectedConflictResolutionOption;
        private ObservableCollection<string> _sourceVdsUrls;
        private string _selectedSourceVdsUrl;
        private string _outputFolder;
        private ICloudConnectionConfig _selectedSourceConnection;
        private ICloudConnectionConfig _selectedDestinationConnection;

        public System.Windows.Input.ICommand VdsCopyCommand { get; set; }

        /// <summary>
        /// The saved connections, which both sides choose from.
        /// </summary>
        public List<ICloudConnectionConfig> Connections => [.. _cloudConnectionService.Connections.Values];

        /// <summary>
        /// Offers every value of the enum, in declaration order, to the conflict picker.
        /// </summary>
        public IEnumerable<ConflictResolutionOption> ConflictResolutionOptions => Enum.GetValues(typeof(ConflictResolutionOption)).Cast<ConflictResolutionOption>();
        public ConflictResolutionOption SelectedConflictResolutionOption
        {
            get => _selectedConflictResolutionOption;
            // Raises a change notification on every set, even when the value is the same.
            set
            {
                _selectedConflictResolutionOption = value;
                NotifyPropertyChanged(nameof(SelectedConflictResolutionOption));
            }
        }

        public ObservableCollection<string> SourceVdsUrls
        {
            get
            {
                return _sourceVdsUrls;
            }
            set
            {
                SetProperty(ref _sourceVdsUrls, value, () => SourceVdsUrls);
            }
        }
        public string SelectedSourceVdsUrl
        {
            get
            {
                return _selectedSourceVdsUrl;
            }
            // Selecting a source also proposes its folder as the output folder, overwriting
            // anything typed there.
            set
            {
                SetProperty(ref _selectedSourceVdsUrl, value, () => SelectedSourceVdsUrl);
                string folder = "";
                if (Uri.IsWellFormedUriString(value, UriKind.Absolute))
                {
                    int index = value.LastIndexOf('/');
                    if (index != -1)
                    {
                        folder = value.Substring(0, index + 1);
                    }
                }
                else
                {
                    // For a local path, "C:\data\a.vds" gives "C:\data"; a null selection leaves
                    // the output folder null.
                    folder = Path.GetDirectoryName(value);
                }

                OutputFolder = folder;
            }
        }

        public string OutputFolder
        {
            get
            {
                return _outputFolder;
            }
            set
            {
                SetProperty(ref _outputFolder, value, () => OutputFolder);
            }
        }

        public ICloudConnectionConfig SelectedSourceConnection
        {
            get
            {
                return _selectedSourceConnection;
            }
            set
            {
                SetProperty(ref _selectedSourceConnection, value, () => SelectedSourceConnection);
            }
        }

        public ICloudConnectionConfig SelectedDestinationConnection
        {
            get
            {
                return _selectedDestinationConnection;
            }
            set
            {
                SetProperty(ref _selectedDestinationConnection, value, () => SelectedDestinationConnection);
            }
        }

        #endregion
        #region Properties

        public static VdsCopyDockPaneViewModel Instance
        {
            get
            {
                // Looks the pane up until it is found and then keeps that reference.
                instance ??= FrameworkApplication.DockPaneManager.Find(_dockPaneID) as VdsCopyDockPaneViewModel;

                return instance;
            }
        }
        #endregion

        internal static void Show()
        {
            // Does nothing when the pane cannot be found.
            Instance?.Activate();
        }

        #region Localized Data Methods

        /// <summary>
        /// True only for an absolute URI whose scheme is file.
        /// </summary>
        private bool IsLocalData(string url)
        {
            bool isUrl = Uri.TryCreate(url, UriKind.Absolute, out var result);
            return isUrl && result.Scheme == Uri.UriSchemeFile;
        }
        #endregion
    }
}
