/*
 * Data-transfer types that System.Text.Json fills from viewer messages, each shaped as a "type"
 * string plus a "payload". JsonPropertyName maps "payload" to a property named after its content,
 * such as zScale, count or item. Deserialization in BrowserObserver passes no options, so names
 * without the attribute must match the JSON key exactly, case included. The window-property
 * classes form a hierarchy: base, shared 2D/3D view fields, then view-specific fields. Because the
 * payload declares only the base type, BrowserObserver picks the subclass itself.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Cyvelio
{
    /// <summary>
    /// The payload is a bare number. For {"type":"RES_Z_SCALE","payload":2.5}, zScale is 2.5.
    /// </summary>
    public class ZScaleMsg
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public double zScale { get; set; }
    }

    public class WindowCountMsg
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public int count { get; set; }
    }

    public class HighlightItemMsg
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public SimpleContentItem simpleItem { get; set; }
    }

    /// <summary>
    /// Seismic interpretation status. Property names are matched with case, so
    /// InterpretationDataSource only reads the key "InterpretationDataSource", not
    /// "interpretationDataSource".
    /// </summary>
    public class SeismicInterpretationState
    {
        public bool readyToInterpret { get; set; }
        public bool isInterpreting { get; set; }
        public bool isSelecting { get; set; }
        public bool isDeleting { get; set; }
        public bool isMovingPoint { get; set; }
        public string featureMode { get; set; }
        public string geometryType { get; set; }
        public string[] allowedFeatureModes { get; set; }

        public bool hasSeismic { get; set; }
        public bool hasInterpretationFC { get; set; }
        public string seismicName { get; set; }
        public string seismicDomain { get; set; }
        public string seismicUnit { get; set; }
        public string seismicLineDataSource { get; set; }
        public string seismicLineUrl { get; set; }
        public string seismicErrorMessage { get; set; }

        public string interpretationName { get; set; }
        public string InterpretationDataSource { get; set; }
        public string InterpretationUrl { get; set; }
        public string interpretationTocItemId { get; set; }

        public string AutoTrackMode { get; set; }
        public string AutoTrackTarget { get; set; }

        public string MinAmplitudeColor { get; set; }
        public string MaxAmplitudeColor { get; set; }
        public string ZeroAmplitudeColor { get; set; }
    }

    /// <summary>
    /// One click position, given as x and z values.
    /// </summary>
    public class SeismicInterpretationPointClick
    {
        public double x { get; set; }
        public double z { get; set; }
    }

    public class SeismicInterpretationSelectClick
    {
        public string dataSourceId { get; set; }
        public int featureId { get; set; }
    }

    public class SeismicInterpretationInterpretationIndex
    {
        public int index { get; set; }
    }

    /// <summary>
    /// Base of the window-property hierarchy; on its own it carries only fields shared by every
    /// tab.
    /// </summary>
    public class TabWindowProperties
    {

        public TAB_PAGE type { get; set; }

        public string containerId { get; set; }

        public double zScale { get; set; }

        //optional viewer width/height
        public double width { get; set; }
        /// <summary>
        /// Width and height stay 0 when the viewer leaves them out.
        /// </summary>
        public double height { get; set; }


    }

    public class ViewProperties : TabWindowProperties
    {

        /// <summary>
        /// Kept as an untyped JsonNode, so any JSON shape is accepted and passed on unparsed.
        /// </summary>
        public JsonNode sref { get; set; }

        public string backgroundColor { get; set; }

        /// <summary>
        /// Initializers run before deserialization, so a missing key leaves true and only an
        /// explicit false turns it off.
        /// </summary>
        public bool trackCursorInMap { get; set; } = true;

        public bool isMeasuring { get; set; }

        public string viewDomain { get; set; }
    }

    public class View3DProperties : ViewProperties
    {
        public bool showOcean { get; set; }
        public bool scenicEffectsEnabled { get; set; }
        public bool colorlegendVisible { get; set; }
        public string colorLegendDataSourceId { get; set; }
        public bool showAxis { get; set; }
    }



    public class View2DProperties : ViewProperties
    {
        public string foregroundColor { get; set; }
        public string crossSectionGeometryTocItemId { get; set; }
        public string seismicDomain { get; set; }
        public bool projectData { get; set; }
        public double projectionDistance { get; set; }
        public SeismicInterpretationState seismicInterpreterState { get; set; }

        /// <summary>
        /// These defaults hold for keys the message omits. For example, with no HorizontalIncrement
        /// key the value stays 100.
        /// </summary>
        public bool ShowTitle { get; set; } = true;
        public double TitleFontScale { get; set; } = 1.0;
        public bool ShowHorizontalAxis { get; set; } = true;
        public bool SetHorizontalIncrement { get; set; }
        public double HorizontalIncrement { get; set; } = 100;
        public bool ShowVerticalAxis { get; set; } = true;
        public bool SetVerticalIncrement { get; set; }
        public double VerticalIncrement { get; set; } = 100;
        public bool ShowProfileDistanceAxis { get; set; } = true;
        public bool SetProfileDistanceIncrement { get; set; }
        public double ProfileDistanceIncrement { get; set; } = 1000;
        public double HorizontalAxisLineWidth { get; set; } = 1;
        public bool ShowHorizontalAxisLines { get; set; }
        public double VerticalAxisLineWidth { get; set; } = 1;
        public bool ShowVerticalAxisLines { get; set; }
        public bool ShowSeismicLineIntersections { get; set; } = true;
        public bool ShowSeismicLineBoundaries { get; set; } = true;
    }

    public class ActiveWindowPayload
    {
        public string windowContainerId { get; set; }

        public TAB_PAGE windowType { get; set; }
        
        public List<SimpleContentItem> checkedItems { get; set; }

        /// <summary>
        /// Filled first with base-class fields only; BrowserObserver then replaces it with a
        /// View2DProperties or View3DProperties when windowType asks for one.
        /// </summary>
        public TabWindowProperties windowProperties { get; set; }
    }

    public class ActiveWindow
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public ActiveWindowPayload payload { get; set; }
    }



    /// <summary>
    /// Width and height are int, so a fractional value such as 800.5 makes deserialization throw
    /// JsonException.
    /// </summary>
    public class ResizedViewportPayload
    {
        [JsonPropertyName("width")]
        public int width { get; set; }

        [JsonPropertyName("height")]
        public int height { get; set; }
    }

    public class ResizedViewportMsg
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public ResizedViewportPayload payload { get; set; }
    }

    /// <summary>
    /// The payload is a bare integer; BrowserObserver maps it to VIEW_MODE, with unknown values
    /// becoming VIEW_MODE_2D.
    /// </summary>
    public class TabActivated
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public int viewMode { get; set; }
    }

    public class SetCrossSection
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public SimpleContentItem item { get; set; }
    }

    public class ItemEvent
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public List<SimpleContentItem> items { get; set; }
    }

    /// <summary>
    /// Same "payload" key as ItemEvent, but read as plain id strings instead of full items.
    /// </summary>
    public class ItemIdsEvent
    {
        public string type { get; set; }

        [JsonPropertyName("payload")]
        public List<string> items { get; set; }
    }
}
