/*
 * Declares the shared enums, small structs and interfaces that the other parts of the program
 * exchange. These are message and event codes for the web app, browser, table of contents and
 * toolbar; type tags for layers, content items and data services; and scan, import and conflict
 * states. It also holds contracts for AGS log data, metadata, seismic images, histogram rendering
 * and surface queries. There are no method bodies, so what matters is the numeric value behind
 * each enum member. Several enums reuse a member name with a different number, and most rely on
 * implicit numbering from 0.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Events;
using ArcGIS.Core.Geometry;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Cyvelio.GroundModel.Core.SegyScanner;

/// <summary>
/// Pairs a geometry with the symbol to draw it and an IDisposable. As a struct it is copied on
/// assignment, but every copy points at the same disposable object, so disposing through one copy
/// affects them all. It sits outside any namespace, and a default instance holds three nulls.
/// </summary>
public struct MapOverlayGraphics
{
    public Geometry geometry;
    public CIMSymbolReference symbol;
    public IDisposable disposable;
}

namespace Cyvelio
{
	/// <summary>
	/// Members take implicit values from 0 in declaration order, for example SET_PLATFORM 0 and
	/// ZOOM_TO_SCENE 4. Inserting, removing or reordering a member renumbers every later one, so an
	/// integer code kept elsewhere would then name a different message.
	/// </summary>
	public enum CyvelioWebAppMessageType : int
	{
		SET_PLATFORM,
		SET_THEME,
		CLIENT_READY,
		RESIZE,
		ZOOM_TO_SCENE,
		ZOOM_TO_ITEM,
		BOOKMARK,
		VIEW_BOOKMARKS,
		DOWNLOAD_BOOKMARKS,
		ADD_DATA_FROM_URL_DIALOG,
		ADD_DATA_FROM_URL,
		ADD_DATA_SETS_FROM_URL,
		UPDATE_SELECTION,
		CLEAR_SELECTION,
		MEASURE,
		SET_Z_SCALE,
		REQ_Z_SCALE,
		RES_Z_SCALE,
		VIEW_2D,
		VIEW_3D,
		VIEW_LOG_VIEW,
		VIEW_TOC,
		VIEW_SCENE_AXIS,
		FLIP_AXIS_2D,
		CLEAR_VIEW,
		VIEW_SELECTION,
		REFRESH_LAYER,
		DELETE_ITEM,
		DELETE_ALL_ITEMS,
		ITEM_CHECKED,
		OPEN_SETTINGS,
		USE_SPATIAL_REFERENCE,
		VIEW_IN_2D,
		SET_2D_VIEW_GEOMETRY,
		VIEW_SLICES,
		VIEW_LOGS,
		SHOW_COLOR_LEGEND,
		OPEN_ITEM_DETAILS,
		SHOW_OBJECT_AXIS,
		HIDE_OBJECT_AXIS,
		VIEW_FEATURES,
		VIEW_CROSS_SECTION,
		SET_SCENIC_EFFECTS,
		WINDOWS_TILE,
		WINDOWS_SIDE_BY_SIDE,
		WINDOWS_SIDE_BY_SIDE_VERTICAL,
		ENABLE_ALL_ITEMS,
		DISABLE_ALL_ITEMS,
		ENABLE_ALL_LOG_CURVES,
		DISABLE_ALL_LOG_CURVES,
		SET_BUFFER_DISTANCE,
		ENABLE_CROSS_SECTION_BUFFER,
		BRIDGE_REQUEST_DONE,
		LAYER_ADDED,
		LAYER_REMOVED,
		LAYER_MOVED,
		ROW_CREATED,
		ROW_CHANGED,
		ROW_DELETED,
		ROW_SELECTED,
		CLEAR_ROW_SELECTION,
		RELOAD_FEATURE_LAYER,
		RELOAD_ALL_FEATURE_LAYERS,
		SEISMIC_INTERPRETATION_START,
		SEISMIC_INTERPRETATION_AUTOTRACK_PARAMETERS_MODIFIED,
		SEISMIC_INTERPRETATION_DELETE,
		SEISMIC_INTERPRETATION_OK,
		SEISMIC_INTERPRETATION_CANCEL,
		SEISMIC_INTERPRETATION_UNDO,
		SEISMIC_INTERPRETATION_REDO,
		SEISMIC_INTERPRETATION_INTERPRET_POINT,
		SEISMIC_INTERPRETATION_INTERPRET_SELECT,
		SEISMIC_INTERPRETATION_SELECT_FEATURE,
		SEISMIC_INTERPRETATION_NEW_FEATURE,
		INTERPRET_HORIZON,
		NEW_WINDOW_3D,
		NEW_WINDOW_2D,
		NEW_WINDOW_LOG,
		SET_ACTIVE_WINDOW_PRINT_PREVIEW_PROPERTIES,
		RESET_ACTIVE_WINDOW_PRINT_PREVIEW_PROPERTIES,
		REQ_ACTIVE_WINDOW_SCREENSHOT,
		REQ_SCENE_EXPORT,
		RES_SCENE_EXPORT,
		REQ_ACTIVE_WINDOW,
		REQ_WINDOW_COUNT,
		SET_SCENE,
		SET_ALL_WINDOWS_SPATIAL_REFERENCE,
		EXPAND_LAYER,
		MAP_MEMBER_CHANGED,
		LOCA_FEATURE_CHECKED,
		WELL_TABLE_CHECKED,
		WELL_CURVE_CHECKED,
		SET_VIEW_PROPERTIES,
		OPEN_DETAIL_SETTINGS,
		SHOW_LOGCURVE_AXIS,
		HIDE_LOGCURVE_AXIS,
		ZOOM_TO_MAP,
		ZOOM_MAP_TO_VIEWER,
	}

	/// <summary>
	/// RES_Z_SCALE is 0 here but 17 in CyvelioWebAppMessageType, so a code of one enum can't be
	/// cast to the other and has to be matched by name or by an explicit mapping.
	/// </summary>
	public enum BrowserObserverEvent : int
	{
		RES_Z_SCALE,
		BROWSER_BUFFER_DISTANCE_CHANGED,
		CROSS_SECTION_SET,
		TAB_ACTIVATED,
		ACTIVE_WINDOW,
		WINDOW_COUNT,
		RESIZED_VIEWPORT,
		ITEM_CREATED,
		ITEM_DELETED,
		ITEM_UPDATED,
		UPDATE_CURSOR_POINT,
		REMOVE_CURSOR_POINT,
		UPDATE_2DVIEW_OUTLINE,
		REMOVE_2DVIEW_OUTLINE,
		UPDATE_CROSS_SECTION_BUFFER,
		REMOVE_CROSS_SECTION_BUFFER,
		SEISMIC_INTERPRETATION_STATE_CHANGED,
		SEISMIC_INTERPRETATION_POINT_CLICKED,
		SEISMIC_INTERPRETATION_SELECT_CLICKED,
		SEISMIC_INTERPRETATION_SET_INTERPRETATION_INDEX,
		SEISMIC_INTERPRETATION_EDIT_COMMITED,
		RES_SCENE_EXPORT,
		LOAD_PRO_MAP,
		NOTE_CREATED,
		ITEM_HIGHLIGHTED,
		ZOOM_MAP_TO_VIEWER_RESULT,
		VIEW_SEISMIC_DOMAIN,
	}

	/// <summary>
	/// Names shared with CyvelioWebAppMessageType carry other numbers here: OPEN_SETTINGS is 6 in
	/// this enum and 30 there.
	/// </summary>
	public enum TOCEvent : int
	{
		SELECTED,
		ZOOM_TO,
		FOCUSED,
		CHECKED,
		EXPANDED,
		DELETE,
		OPEN_SETTINGS,
		USE_SPATIAL_REFERENCE,
		VIEW_IN_2D,
		SET_2D_VIEW_GEOMETRY,
		VIEW_SLICES,
		VIEW_LOGS,
		SHOW_COLOR_LEGEND,
		OPEN_ITEM_DETAILS,
		SHOW_OBJECT_AXIS,
		HIDE_OBJECT_AXIS,
		DISABLE_ALL_ITEMS,
		ENABLE_ALL_ITEMS,
		INTERPRET_HORIZON,
		EXPAND_LAYER,
		LOCA_FEATURE_CHECKED,
		WELL_TABLE_CHECKED,
		WELL_CURVE_CHECKED,
		OPEN_DETAIL_SETTINGS,
		SHOW_LOGCURVE_AXIS,
		HIDE_LOGCURVE_AXIS,
	}



	/// <summary>
	/// ZOOM_TO_SCENE is 0 here and 4 in CyvelioWebAppMessageType; the same-named members are
	/// separate codes.
	/// </summary>
	public enum ToolBarEvent : int
	{
		ZOOM_TO_SCENE,
		BOOKMARK,
		VIEW_BOOKMARKS,
		DOWNLOAD_BOOKMARKS,
		ADD_DATA_FROM_URL,
		ADD_DATA_FROM_MAP,
		ADD_DATA_FROM_SCENE_FILE,
		MEASURE,
		VIEW_2D,
		VIEW_3D,
		VIEW_LOG_VIEW,
		VIEW_TOC,
		VIEW_SCENE_AXIS,
		FLIP_AXIS_2D,
		CLEAR_VIEW,
		SET_Z_SCALE,
		SHOW_CONSOLE,
		VIEW_FEATURES,
		SET_BUFFER_DISTANCE,
		DRAW_BUFFER,
		SCENIC_EFFECTS,
		ACTIVE_WINDOW_SCREENSHOT,
		COLOR_LEGEND,
		ClipToBuffer,
		WINDOWS_TILE,
		WINDOWS_SIDE_BY_SIDE,
		WINDOWS_SIDE_BY_SIDE_VERTICAL,
		SEISMIC_INTERPRETATION_START,
		SEISMIC_AUTOTRACK_PARAMS_MODIFIED,
		SEISMIC_INTERPRETATION_DELETE,
		SEISMIC_INTERPRETATION_OK,
		SEISMIC_INTERPRETATION_CANCEL,
		DELETE_ALL_ITEMS,
		SET_CROSS_SECTION_GEOMETRY,
	}

	/// <summary>
	/// TIF is 0, PNG 1 and JPEG 2.
	/// </summary>
	public enum RasterFormat : int
	{
		TIF,
		PNG,
		JPEG,
		/// <summary>
		/// TIFF is an alias with TIF's value 0. Parsing either name yields 0, and turning 0 back
		/// into a name can't tell which one was meant.
		/// </summary>
		TIFF = TIF
	}
    /// <summary>
    /// The Description text is display wording separate from the member name. ToString and
    /// Enum.Parse still use All and Single, so renaming a member changes what they produce even if
    /// the Description stays.
    /// </summary>
    public enum BucketListOption : int
    {
        [Description("All Buckets")]
        All,

        [Description("Single Bucket")]
        Single
    }

    public enum SegyDimension : int
	{
		[Description("2D")]
		Dimension2D,

		[Description("3D")]
		Dimension3D
	}

	/// <summary>
	/// Holds one time unit and two length units. The default value 0 is ms.
	/// </summary>
	public enum SegySampleUnit : int
	{
		[Description("milliseconds (ms)")]
		ms,

		[Description("meter (m)")]
		m,

		[Description("feet (ft)")]
		ft,
	}

    /// <summary>
    /// Values rise from Trace 0 to Critical 5 in severity order, so any ordered comparison such as
    /// &gt;= Warning depends on this sequence staying intact.
    /// </summary>
    public enum NotificationType : int
    {
        Trace,       
        Debug,       
        Information,
        Warning,     
        Error,       
        Critical 
    }

	public enum CalculationMethod : int
	{
		[Description("Constant")]
		Constant,

		[Description("Scale")]
		Scale,

		[Description("Use Trace Header")]
		UseTraceHeader,
	}

	/// <summary>
	/// Unlike DataServiceType and DomainLayerType, UNKNOWN here is last, at 25. A default or unset
	/// value is therefore GROUPLAYERITEM (0), not UNKNOWN.
	/// </summary>
	public enum ContentItemType : int
	{
		GROUPLAYERITEM,
		INTERPRETED_HORIZONS_LAYER,
		INTERPRETED_HORIZON_FEATURE,
		IMAGESERVER,
		RASTERLAYER,
		FEATURELAYER,
		FEATURE,
		SEISMIC3DLAYER,
		SEISMIC3DFEATURE,
		SEISMIC2DLAYER,
		SEISMIC2DFEATURE,
		PETRELWELLHEADERLAYER,
		PETRELWELLHEADERFEATURE,
		PETRELBOREHOLEFEATURE,
		LOG,
		WELLTOP,
		CADMODEL,
		MAPSERVER,
		FOLDER,
		AGSLOCALAYER,
		AGSLOCAFEATURE,
		AGSLOGTABLE,
		AGSLOGCURVE,
		WELLHEADERLAYER,
		WELLHEADER,
		UNKNOWN,
	}

    /// <summary>
    /// Keeps an item id and url together with the ArcGIS subscription tokens for that item's row
    /// created, changed and deleted events. In a default instance every field is null.
    /// </summary>
    internal struct RowEventSubscription
    {
        public String itemId;
        public String url;
        public SubscriptionToken rowCreatedToken;
        public SubscriptionToken rowChangedToken;
        public SubscriptionToken rowDeletedToken;
    }

	public enum LayerFilter
	{
		AllLayers,
		FeatureLayer,
		SeismicFeatureLayer,
		RasterLayer,
		SeismicInterpretation,
		ScreenShotFeatureClass
	}

	/// <summary>
	/// Values are set explicitly: 1, 2, 3 and 5. Casting 0 or 4 gives a value with no name.
	/// </summary>
	public enum TAB_PAGE
	{
		TAB_PAGE_MAP = 1,
		TAB_PAGE_2D = 2,
		TAB_PAGE_3D = 3,
		TAB_PAGE_LOGVIEWER = 5
	}

	/// <summary>
	/// Not interchangeable with TAB_PAGE even though both use small integers. Here 3D is 1 and 2D
	/// is 2, while TAB_PAGE has 2D as 2 and 3D as 3. Only the log viewer is 5 in both.
	/// </summary>
	public enum VIEW_MODE
	{
		VIEW_MODE_UNKNOWN = 0,
		VIEW_MODE_3D = 1,
		VIEW_MODE_2D = 2,
		VIEW_MODE_ANY = 3,
		VIEW_MODE_CROSS_SECTION = 4,
		VIEW_MODE_LOGVIEWER = 5
	}

	/// <summary>
	/// none is 0, so an unset compression method means none.
	/// </summary>
	public enum VdsCompressionMethod
	{
		[Description("None")]
		none,

		[Description("Wavelet")]
		wavelet,

		[Description("RLE")]
		rle,

		[Description("ZIP")]
		zip,

		[Description("Wavelet Normalize Block")]
		waveletnormalizeblock,

		[Description("Wavelet Lossless")]
		waveletlossless,

		[Description("Wavelet Normalize Block Lossless")]
		waveletnormalizeblocklossless,
	}

	/// <summary>
	/// UNKNOWN is 0 and is the default value.
	/// </summary>
	public enum DataServiceType
	{
		UNKNOWN,
		FEATURELAYER,
		REMOTELAYER,
		FEATURECLASS,
		RASTERDATASET,
		RASTERLAYER,
		SHAPEFILE,
		GROUPLAYER,
		MAPSERVICE,
		MOSAICLAYER
	}

	/// <summary>
	/// Unknown is 0 and is the default value. The names overlap with ContentItemType, but the
	/// numbers differ.
	/// </summary>
	public enum DomainLayerType
	{
		Unknown,
		Seismic2D,
		Seismic3D,
		Features,
		DepthFeatures,
		Raster,
		ImageServer,
		MapServer,
		PetrelWellHeaders,
		PetrelBorehole,
		GroupLayer,
		CadModel,
		AGSLOCALAYER,
		AGS,
		AGSDEPTH,
		WellHeaders,
		InterpretedHorizon,
        GraphicsLayer,
	}

	public interface IAGSLogDataProvider
	{
		Task<List<String>> LOCAIds();

		Task<AGSGroup> GetTable(String groupname);
		Task<List<String>> GetGroupNames();
		Task<List<AGSGroup>> GroupDefinitions();
		Task<List<SimpleFieldDescription>> GetHeaderDefs(String groupName);
		Task<AGSGroup> GetTableFields(String groupname);
		List<(String field, String unit)> GetHeaders(List<SimpleFieldDescription> fields);
		Task<List<(String field, String unit)>> GetHeaders(String groupName);

		Task<List<LogData>> GetLogData(String locaId, String groupName, List<String> headers); // aka curvedata
		void ClearCache();

		public Task<(string depth, string depthBase)> DepthColumnsWithData(string groupName);
	}


    /// <summary>
    /// GroupRows comes in three overloads that add the readData and createHeaderTypes switches one
    /// at a time. The values the shorter overloads pass are left to the implementer.
    /// </summary>
    public interface IAGSScanner
    {
        void ReadGroups();
        Boolean HasDICTGroup();
        List<String> GroupNames();
        AGSTableLines GroupRows(String group);
        AGSTableLines GroupRows(String group, Boolean readData);
        AGSTableLines GroupRows(String group, Boolean readData, Boolean createHeaderTypes);
    }

    internal interface IProgressValueCounter
	{
		void SetProgress(Double value);
	}

	internal interface IdItem
	{
		String Id { get; }
	}

	/// <summary>
	/// NoData is 0, so an uninitialised value reads as NoData rather than any sign case.
	/// </summary>
	public enum LocaElevationSignSituation
	{
		NoData,
		AllPositive,
		AllNegative,
		AllZero,
		Mixed
	}

	public enum ScanFindingKind
	{
		SchemaColumnCountMismatch,
		DataRowExtraFields,
		DataRowMissingFields,
		LocaMissingCoordinates
	}

	/// <summary>
	/// Warning is 0, so a severity that is never set reads as Warning.
	/// </summary>
	public enum ScanSeverity
	{
		Warning,

		Error
	}

	public enum SchemaRowKind
	{
		Heading,
		Unit,
		Type
	}

	internal enum SearchNavigationKind
	{
		TreeViewItem,
		LeafItem,
		CollapsedAGS
	}

	/// <summary>
	/// Each member is a single bit: Segy 1, Vds 2, Zgy 4. Combining them gives sums, for example
	/// Segy | Zgy is 5. No member is 0, so an empty filter has no name.
	/// </summary>
	[Flags]
	public enum SeismicDataFilter
	{
		[Description("SEG-Y Files")]
		Segy = 1,

		[Description("VDS Files")]
		Vds = 1 << 1,

		[Description("ZGY Files")]
		Zgy = 1 << 2
	}
}

namespace Cyvelio.CsvScanner
{
    /// <summary>
    /// State of a file as it moves through the scan/import pipeline.
    /// </summary>
    public enum CsvFileState
    {
        Added,
        Scanning,
        Scanned,
        ScanFailed,
        Importing,
        Imported,
        ImportFailed,
        SkippedCollision
    }

    /// <summary>
    /// Per-column role assignment for X/Y/Z.
    /// </summary>
    public enum ColumnRole
    {
        None,
        X,
        Y,
        Z
    }

    /// <summary>
    /// Inserted is 0 here, while the matching InsertedNew in WellHeaderRowAction is 1. The two
    /// enums can't be cast into each other by value.
    /// </summary>
    public enum LinkerRowAction
    {
        Inserted,
        AlreadyExisted
    }

    public enum WellHeaderRowAction
    {
        UsedExisting,
        InsertedNew
    }

    /// <summary>
    /// Response to a name collision.
    /// </summary>
    public enum CollisionResolution
    {
        /// <summary>
        /// None is 0 and is the default, so an unanswered collision is neither skipped nor
        /// overwritten.
        /// </summary>
        None,
        Skip,
        Overwrite
    }
}

namespace Cyvelio.Licensing.CyvelioJwt
{
    /// <summary>
    /// Provides a machine identifier.
    /// </summary>
    public interface IMachineIdProvider
    {
        /// <summary>
        /// Gets the machine identifier.
        /// </summary>
        string GetMachineId();
    }
}

namespace Cyvelio.Metadata
{
	[System.CLSCompliant(false)]
	public interface IMetadataExtractor
	{
		bool CanExtract(ArcGIS.Desktop.Mapping.Layer layer);
		DatasetMetadata Extract(ArcGIS.Desktop.Mapping.Layer layer);
	}

	/// <summary>
	/// RegisterUriAlias maps an extra uri onto a canonical DatasetKey. ResolveToCanonical is what
	/// turns an alias key back into that canonical key.
	/// </summary>
	public interface IMetadataService
	{
		/// <summary>
		/// The factory receives the key it is building for, so one delegate can serve many
		/// datasets.
		/// </summary>
		void EnsureMetadata(DatasetKey key, Func<DatasetKey, DatasetMetadata> defaultFactory);
		bool HasMetadata(DatasetKey key);
		DatasetMetadata Get(DatasetKey key);
		void Set(DatasetKey key, DatasetMetadata metadata);
		Dictionary<DatasetKey, DatasetMetadata> GetAll();
		void Save();
		void Load();
		void Clear();
		void RegisterUriAlias(string uri, DatasetKey canonicalKey);
		DatasetKey ResolveToCanonical(DatasetKey key);
	}


	public interface IMetadataStorage
	{
		public void Save(Dictionary<DatasetKey, DatasetMetadata> metadataMap);
		public Dictionary<DatasetKey, DatasetMetadata> Load();
	}
}
namespace Cyvelio.OpenCVUtilities
{
    /// <summary>
    /// Separates the whole file (NumberOfTracesInFile, NumberOfSamplesPerTrace) from a current
    /// image that spans a trace range. CurrentImageTraceToGlobalTrace converts an index local to
    /// that image into a file-wide one.
    /// </summary>
    public interface ISeismicData
    {
        double[] MinMax();
        double[] MeanStdDev();
        Int64 NumberOfTracesInFile();
        Int32 NumberOfSamplesPerTrace();
        Mat CurrentImage();
        Mat[] GetTiles();
        Int64 NumberOfTracesInCurrentImage();
        (Int64, Int64) TraceRangeInCurrentImage();
        Int64 CurrentImageTraceToGlobalTrace(Int64 local_trace);
        /// <summary>
        /// Trace indices are 64-bit and sample indices 32-bit, matching NumberOfTracesInFile and
        /// NumberOfSamplesPerTrace.
        /// </summary>
        Single GetSample(Int64 trace_index, Int32 sample_index);
    }
}

namespace Cyvelio.UI
{
	/// <summary>
	/// Values start at 1, so default(ConflictResolutionOption) is 0 and names no option. KeepBoth
	/// is shown to users as "Rename".
	/// </summary>
	public enum ConflictResolutionOption
	{
		[Description("Overwrite")] Overwrite = 1,
		[Description("Rename")] KeepBoth = 2,
		[Description("Skip")] Skip = 3,
		[Description("Cancel")] Cancel = 4,
	}
}

namespace Cyvelio.UI.SegyScanner
{
    public interface IHistogramRenderer
    {
        /// <summary>
        /// Draws the given bins into a bitmap of exactly widthPx by heightPx.
        /// </summary>
        BitmapSource Render(HistogramBins bins, Int32 widthPx, Int32 heightPx);
    }

    public interface ISurfaceIntersectionsProvider
    {
        /// <summary>
        /// Takes the intersections already found alongside the coordinates, spatial reference and
        /// map view.
        /// </summary>
        Task<IReadOnlyList<SurfaceIntersection>> QueryIntersectingSurfacesAsync(
            IReadOnlyList<ArcGIS.Core.Geometry.Coordinate2D> coordinates,
            ArcGIS.Core.Geometry.SpatialReference spatialRef,
            ArcGIS.Desktop.Mapping.MapView mapView,
            IReadOnlyList<SurfaceIntersection> currentIntersections);
    }
}

namespace Cyvelio.UI.RegisterWellLog
{
    /// <summary>
    /// CreateNew is 0 and is the default.
    /// </summary>
    public enum RegisterMode
    {
        CreateNew,
        AttachExisting
    }
}
