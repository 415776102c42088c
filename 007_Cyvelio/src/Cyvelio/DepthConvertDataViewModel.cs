using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Cyvelio
{
    /// <summary>
    /// Dock pane that converts data between two-way time and depth with a two-layer seabed velocity
    /// model (water down to the seabed, ground below it). The data category picks the source: a 2D
    /// VDS, a feature class, a seismic feature class (its lines and the VDS of each line) or a
    /// raster. Outputs get the name of the source with the output domain and unit as suffix.
    /// </summary>
    internal class DepthConvertDataViewModel : DockPane
    {
        private const string _dockPaneID = "Cyvelio_DepthConvertDataDockPane";

        private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();
        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

        public DepthConvertDataViewModel()
        {
            ConvertCommand = new DelegateCommand(ConvertCommandExecute, ConvertCommandCanExecute);
        }

        #region Binding Properties

        private DataCategory _dataCategory = DataCategory.Vds;
        private ConversionType _conversionType = ConversionType.TimeMsToDepthM;
        private SeabedDataType _seabedType = SeabedDataType.Raster;
        private SeabedDataDomainAndUnit _seabedDomainAndUnit = SeabedDataDomainAndUnit.TimeMilliSecond;
        private ProInputItem _seabedSource;
        private double _waterVelocity = 1500;
        private double _groundVelocity;
        private bool _onlyWaterVelocity;
        private ProInputItem _source;
        private IReadOnlyList<long> _selectedObjectIds;
        private string _sourceVdsUrl = "";
        private string _sourceVdsConnectionString = "";
        private SpatialReference _vdsSpatialReference;
        private string _outputWorkspace = "";
        private string _outputName = "";
        private string _outputVdsConnectionString = "";

        public ICommand ConvertCommand { get; }

        public IEnumerable<DataCategory> DataCategories => Enum.GetValues(typeof(DataCategory)).Cast<DataCategory>();
        public IEnumerable<ConversionType> ConversionTypes => Enum.GetValues(typeof(ConversionType)).Cast<ConversionType>();
        public IEnumerable<SeabedDataType> SeabedTypes => Enum.GetValues(typeof(SeabedDataType)).Cast<SeabedDataType>();
        public IEnumerable<SeabedDataDomainAndUnit> SeabedDomainsAndUnits => Enum.GetValues(typeof(SeabedDataDomainAndUnit)).Cast<SeabedDataDomainAndUnit>();

        public DataCategory SelectedDataCategory { get => _dataCategory; set => SetProperty(ref _dataCategory, value); }
        public ConversionType SelectedConversionType
        {
            get => _conversionType;
            set { if (SetProperty(ref _conversionType, value)) SuggestOutputName(); }
        }

        /// <summary>The seabed surface: a raster, or a polyline feature class of interpreted lines.</summary>
        public SeabedDataType SeabedType { get => _seabedType; set => SetProperty(ref _seabedType, value); }
        public SeabedDataDomainAndUnit SeabedDomainAndUnit { get => _seabedDomainAndUnit; set => SetProperty(ref _seabedDomainAndUnit, value); }
        public ProInputItem SeabedSource { get => _seabedSource; set => SetProperty(ref _seabedSource, value); }
        public double WaterVelocity { get => _waterVelocity; set => SetProperty(ref _waterVelocity, value); }
        public double GroundVelocity { get => _groundVelocity; set => SetProperty(ref _groundVelocity, value); }
        /// <summary>Rasters only: convert with the water velocity alone, without the seabed.</summary>
        public bool OnlyWaterVelocity { get => _onlyWaterVelocity; set => SetProperty(ref _onlyWaterVelocity, value); }

        /// <summary>The source feature class, seismic feature class or raster.</summary>
        public ProInputItem Source
        {
            get => _source;
            set { if (SetProperty(ref _source, value)) SuggestOutputName(); }
        }

        /// <summary>Feature classes: only these features are converted; null or empty converts all.</summary>
        public IReadOnlyList<long> SelectedObjectIds { get => _selectedObjectIds; set => SetProperty(ref _selectedObjectIds, value); }

        public string SourceVdsUrl
        {
            get => _sourceVdsUrl;
            set { if (SetProperty(ref _sourceVdsUrl, value)) SuggestOutputName(); }
        }
        public string SourceVdsConnectionString { get => _sourceVdsConnectionString; set => SetProperty(ref _sourceVdsConnectionString, value); }
        /// <summary>The spatial reference of the VDS trace positions.</summary>
        public SpatialReference VdsSpatialReference { get => _vdsSpatialReference; set => SetProperty(ref _vdsSpatialReference, value); }

        /// <summary>The geodatabase of the output feature class, or the folder of the output raster or VDS.</summary>
        public string OutputWorkspace { get => _outputWorkspace; set => SetProperty(ref _outputWorkspace, value); }
        public string OutputName { get => _outputName; set => SetProperty(ref _outputName, value); }
        public string OutputVdsConnectionString { get => _outputVdsConnectionString; set => SetProperty(ref _outputVdsConnectionString, value); }

        #endregion

        internal static void Show()
        {
            FrameworkApplication.DockPaneManager.Find(_dockPaneID)?.Activate();
        }

        /// <summary>The source's name with its domain/unit ending replaced by the output's, e.g. "Top_time_ms" to "Top_depth_m".</summary>
        private void SuggestOutputName()
        {
            var name = SelectedDataCategory == DataCategory.Vds ? System.IO.Path.GetFileName(SourceVdsUrl) : Source?.ItemName;
            if (string.IsNullOrEmpty(name))
                return;
            var (baseName, _, extension) = DepthConvertUtils.parseNameForUnitExtension(name);
            OutputName = DepthConvertUtils.appendUnitToName(baseName, DepthConvertUtils.outputDepthUnit(SelectedConversionType)) + extension;
        }

        private bool ConvertCommandCanExecute(object arg)
        {
            bool hasSource = SelectedDataCategory == DataCategory.Vds ? !string.IsNullOrWhiteSpace(SourceVdsUrl) : Source != null;
            return hasSource && WaterVelocity > 0 && GroundVelocity > 0 && (SeabedSource != null || (OnlyWaterVelocity && SelectedDataCategory == DataCategory.Raster))
                && !string.IsNullOrWhiteSpace(OutputWorkspace) && !string.IsNullOrWhiteSpace(OutputName);
        }

        private void ConvertCommandExecute(object obj)
        {
            _jobManager.Add(progress => Convert(progress), "DepthConvert", $"{SelectedConversionType} of {OutputName} into {OutputWorkspace}");

            FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane")?.Activate();
        }

        /// <summary>The seabed velocity model over the chosen seabed surface; its source is opened here.</summary>
        internal VelocityModel CreateVelocityModel()
        {
            IZSource seabed = SeabedType == SeabedDataType.Raster ? new RasterZSource(SeabedSource) : new InterpretLinesZSource(SeabedSource);
            var seabedUnit = SeabedDomainAndUnit == SeabedDataDomainAndUnit.TimeMilliSecond ? ZUnit.ms : ZUnit.m;
            var model = new SimpleSeabedVelocityModel(seabed, seabedUnit, WaterVelocity, GroundVelocity);
            if (SeabedSource != null)
                model.initialize();
            return model;
        }

        /// <summary>Runs the conversion of the chosen category; a failure comes back in the TaskResult.</summary>
        internal TaskResult Convert(IProgress<JobProgress> progress = null)
        {
            progress?.Report(new JobProgress(0, $"Converting {SelectedDataCategory}..."));
            var model = CreateVelocityModel();
            (bool success, string message) result;
            switch (SelectedDataCategory)
            {
                case DataCategory.Vds:
                    var (ok, error, warning) = DepthConvertUtils.depthConvertSeismic2DVDS(SelectedConversionType, SourceVdsUrl, SourceVdsConnectionString, model,
                        System.IO.Path.Combine(OutputWorkspace, OutputName), OutputVdsConnectionString, VdsSpatialReference);
                    result = (ok, ok ? warning ?? "" : error);
                    break;
                case DataCategory.FeatureClass:
                    result = DepthConvertUtils.depthConvertFeatureClass(SelectedConversionType, model, Source.ItemPath, Source.ItemName, OutputWorkspace, OutputName, SelectedObjectIds);
                    break;
                case DataCategory.SeismicFeatureClass:
                    result = ConvertSeismicFeatureClass(model);
                    break;
                default:
                    result = ConvertRaster(model);
                    break;
            }
            if (result.success)
                _logger?.LogInformation($"Depth conversion written to {OutputName} in {OutputWorkspace}. {result.message}");
            else
                _logger?.LogError($"Depth conversion failed: {result.message}");
            progress?.Report(new JobProgress(100, result.success ? "Done." : result.message));
            return new TaskResult(result.success, result.message);
        }

        /// <summary>The output raster is an empty Float32 clone of the source, filled block by block.</summary>
        private (bool, string) ConvertRaster(VelocityModel model)
        {
            using var connection = ProInputItemLoader.instance.getRasterConnection(Source);
            var raster = connection.getRaster();
            if (!GdalUtils.CreateEmptyRasterCloneGDAL(OutputWorkspace, OutputName, raster))
                return (false, "Failed to create the output raster");
            // The clone of a raster outside a geodatabase is a GeoTIFF, named with .tif.
            var outputName = OutputWorkspace.ToLower().EndsWith(".gdb") || OutputName.ToLower().EndsWith(".tif")
                ? OutputName : System.IO.Path.ChangeExtension(OutputName, ".tif");
            return DepthConvertUtils.depthConvertRaster2(SelectedConversionType, model, raster, OutputWorkspace, outputName, OnlyWaterVelocity);
        }

        /// <summary>
        /// Converts the lines into the output feature class, then the VDS of each line into a new VDS
        /// beside the output geodatabase, and points the line's URL and Z domain and unit at it.
        /// </summary>
        private (bool, string) ConvertSeismicFeatureClass(VelocityModel model)
        {
            var result = DepthConvertUtils.depthConvertFeatureClass(SelectedConversionType, model, Source.ItemPath, Source.ItemName, OutputWorkspace, OutputName, SelectedObjectIds);
            if (!result.Item1)
                return result;
            var outputUnit = DepthConvertUtils.outputDepthUnit(SelectedConversionType);
            var vdsFolder = System.IO.Path.GetDirectoryName(OutputWorkspace.TrimEnd('/', '\\'));
            using var connection = new TableConnection(OutputWorkspace, OutputName);
            var featureClass = connection.featureClass;
            var sref = featureClass.GetDefinition().GetSpatialReference();
            using var cursor = featureClass.Search(null, false);
            while (cursor.MoveNext())
            {
                using var line = cursor.Current;
                var url = line["URL"]?.ToString();
                if (string.IsNullOrEmpty(url))
                    continue;
                var (baseName, _, _) = DepthConvertUtils.parseNameForUnitExtension(System.IO.Path.GetFileName(url));
                var outputVds = System.IO.Path.Combine(vdsFolder, DepthConvertUtils.appendUnitToName(baseName, outputUnit) + ".vds");
                var (ok, error, _) = DepthConvertUtils.depthConvertSeismic2DVDS(SelectedConversionType, url, SourceVdsConnectionString, model, outputVds, OutputVdsConnectionString, sref);
                if (!ok)
                    return (false, error);
                line["URL"] = new Uri(outputVds).ToString();
                line["SeismicZDomain"] = outputUnit == DepthDataDomainAndUnit.TimeMilliSecond ? "Time" : "Depth";
                line["SeismicZUnit"] = outputUnit == DepthDataDomainAndUnit.TimeMilliSecond ? "ms" : outputUnit == DepthDataDomainAndUnit.DepthMeter ? "m" : "ft";
                line.Store();
            }
            return (true, "");
        }
    }
}
