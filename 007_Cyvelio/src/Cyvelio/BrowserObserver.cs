/*
 * Turns JSON messages from the embedded web viewer into .NET events for the add-in's
 * table-of-contents and property-grid code. OnJsonMessageReceived reads the message's "type"
 * string and compares it with BrowserObserverEvent names. It then deserializes the message into
 * the matching DTO from JsonUtil.cs, or passes the raw payload object on unchanged.
 * Table-of-contents changes are converted to WPFContentItem lists and raised on BrowserTocUpdated
 * in BrowserEventArgs.Items. Other changes go out on BrowserObserverUpdated with
 * BrowserEventArgs.payload, and a few go out on both events. The only state kept between messages
 * is the static ZScale.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using ArcGIS.Desktop.Mapping;
using Microsoft.Win32;
using System.Windows;
using System.IO.Compression;
using System.Linq;
using Xceed.Wpf.Toolkit;
using System.Collections;
using System.Dynamic;
using System.Security.RightsManagement;
using System.Xml.Linq;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Cyvelio
{
    /// <summary>
    /// Event data shared by both events. The TOC methods fill Items and leave payload null, while
    /// the other methods fill payload and leave Items null, so a subscriber must check EventType
    /// before reading either.
    /// </summary>
    public class BrowserEventArgs: EventArgs
    {
        /// <summary>
        /// Subscribers receive plain EventArgs and must cast to BrowserEventArgs to reach this.
        /// </summary>
        public BrowserObserverEvent EventType;
        public object payload;
        public List<WPFContentItem> Items;
    }

    /// <summary>
    /// Flat, mutable copy of a SimpleContentItem made for WPF binding. Items from the viewer's JSON
    /// only reach TOC subscribers in this form.
    /// </summary>
    public class WPFContentItem
    {
        public string name;
        public string visibleName;
        public string id;
        public string type;
        public string url;
        public string parentId;
        public string mapLayerId;
        public Boolean Checked;
        public Boolean Expanded;
        public Boolean Focused;
        /// <summary>
        /// Filled from SimpleContentItem.Selected, so the JSON key "selected" ends up here.
        /// </summary>
        public Boolean ArcGISSelected;
        public bool isFeatureLayer;
        /// <summary>
        /// Stays null when the JSON had no objectId or a null one, so it never silently becomes 0.
        /// </summary>
        public long? ObjectId;

        /// <summary>
        /// Lets callers build items by hand, field by field, without a SimpleContentItem.
        /// </summary>
        public WPFContentItem() { }

        /// <summary>
        /// Copies every field one to one. A null simpleItem throws NullReferenceException on the
        /// first read.
        /// </summary>
        private WPFContentItem(SimpleContentItem simpleItem)
        {
            this.name = simpleItem.Name;
            this.visibleName = simpleItem.VisibleName;
            this.id = simpleItem.Id;
            this.type = simpleItem.Type;
            this.url = simpleItem.URL;
            this.parentId = simpleItem.ParentId;
            this.mapLayerId = simpleItem.MapLayerId;
            this.Checked = simpleItem.Checked;
            this.Expanded = simpleItem.Expanded;
            this.Focused = simpleItem.Focused;
            this.ArcGISSelected = simpleItem.Selected;
            this.isFeatureLayer = simpleItem.isFeatureLayer;
            this.ObjectId = simpleItem.ObjectId;
        }

        /// <summary>
        /// Compares type with five ContentItemType names using ordinal, case-sensitive string
        /// equality. A null type matches none of them and returns false; a null item throws.
        /// </summary>
        public static bool IsTreeItem(WPFContentItem item)
        {
            if (item.type == ContentItemType.GROUPLAYERITEM.ToString()) return true;
            if (item.type == ContentItemType.INTERPRETED_HORIZONS_LAYER.ToString()) return true;
            if (item.type == ContentItemType.FEATURELAYER.ToString()) return true;
            if (item.type == ContentItemType.SEISMIC2DLAYER.ToString()) return true;
            if (item.type == ContentItemType.SEISMIC3DLAYER.ToString()) return true;

            return false;
        }

        /// <summary>
        /// Only public route from a SimpleContentItem to a WPFContentItem, because the copying
        /// constructor is private.
        /// </summary>
        public static WPFContentItem FromSimpleItem(SimpleContentItem item)
        {
            var wpfItem = new WPFContentItem(item);

            return wpfItem;
        }

    }

    /// <summary>
    /// Raises events only from messages it is given; a caller must feed OnJsonMessageReceived, and
    /// subscribers must attach before messages arrive or those messages are dropped.
    /// </summary>
    internal class BrowserObserver
    {

        #region constructor

        /// <summary>
        /// Used only for the NOTE_CREATED branch, through the Logger property.
        /// </summary>
        private Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// The logger comes from GroundModelCore.Resolve when the observer is built, not when it is
        /// first used.
        /// </summary>
        public BrowserObserver()
        {
            Logger = GroundModelCore.Resolve<Microsoft.Extensions.Logging.ILogger>();
        }

        // These are messages coming from the viewer
        public void OnJsonMessageReceived(string msg)
        {
            // msg must be a JSON object; JsonNode.Parse throws on malformed text. The typed
            // branches below parse the same string again into their DTOs.
            var jsonObj = JsonNode.Parse(msg);

            // A message with no "type" member makes the indexer return null, and GetValue then
            // throws. A type that matches no branch below is ignored without any event.
            string messageType = jsonObj["type"].GetValue<string>();

            // Sends viewer notes to the host logger. Each level maps to the ILogger method of the
            // same name, and a level outside those six is not logged.
            if (messageType == BrowserObserverEvent.NOTE_CREATED.ToString())
            {
                var note = JsonSerializer.Deserialize<Cyvelio.Note>(msg);
                var payload = note.Payload;

                if (payload.LogLevel == NotificationType.Trace)
                    Logger.LogTrace(note.Payload.Message);

                if (payload.LogLevel == NotificationType.Debug)
                    Logger.LogDebug(note.Payload.Message);

                if (payload.LogLevel == NotificationType.Information)
                    Logger.LogInformation(note.Payload.Message);

                if (payload.LogLevel == NotificationType.Warning)
                    Logger.LogWarning(note.Payload.Message);

                if (payload.LogLevel == NotificationType.Error)
                    Logger.LogError(note.Payload.Message);

                if (payload.LogLevel == NotificationType.Critical)
                    Logger.LogCritical(note.Payload.Message);
            }

            // Carries no data from the message; the subscriber does the map loading.
            if (messageType == BrowserObserverEvent.LOAD_PRO_MAP.ToString())
            {
                AddAllDataFromMap();
            }

            if (messageType == BrowserObserverEvent.RES_Z_SCALE.ToString())
            {
                // Sets the static ZScale before any subscriber is called. For
                // {"type":"RES_Z_SCALE","payload":2.5}, ZScale becomes 2.5.
                var zScaleMsg = JsonSerializer.Deserialize<ZScaleMsg>(msg);
                SetZScale(zScaleMsg.zScale);
            }

            if (messageType == BrowserObserverEvent.WINDOW_COUNT.ToString())
            {
                var windowCountMsg = JsonSerializer.Deserialize<WindowCountMsg>(msg);
                windowCountChanged(windowCountMsg.count);
            }

            if (messageType == BrowserObserverEvent.RESIZED_VIEWPORT.ToString())
            {
                var resizedMsg = JsonSerializer.Deserialize<ResizedViewportMsg>(msg);
                resizedViewport(resizedMsg.payload);
            }

            if (messageType == BrowserObserverEvent.ACTIVE_WINDOW.ToString())
            {
                var activeWindow = JsonSerializer.Deserialize<ActiveWindow>(msg);
                // ActiveWindowPayload.windowProperties is declared as the base
                // TabWindowProperties, so the first deserialize keeps only base fields. The raw
                // node is read again here to get the derived fields.
                var windowProperties = jsonObj["payload"]["windowProperties"];

                TabWindowProperties properties;
                // Picks the subclass from windowType. For TAB_PAGE_2D the node becomes
                // View2DProperties, so fields such as projectionDistance survive. Any other window
                // type keeps only the base fields.
                if (activeWindow.payload.windowType == TAB_PAGE.TAB_PAGE_2D)
                {
                    properties = JsonSerializer.Deserialize<View2DProperties>(windowProperties);
                }
                else if (activeWindow.payload.windowType == TAB_PAGE.TAB_PAGE_3D)
                {
                    properties = JsonSerializer.Deserialize<View3DProperties>(windowProperties);
                }
                else
                {
                    properties = JsonSerializer.Deserialize<TabWindowProperties>(windowProperties);
                }

                // This will now set the correct window properties to the correct object type
                activeWindow.payload.windowProperties = properties;
                // Subscribers can cast payload.windowProperties to View2DProperties or
                // View3DProperties according to windowType.
                SetWindowState(activeWindow);
            }

            if (messageType == BrowserObserverEvent.TAB_ACTIVATED.ToString())
            { 
                var taViewMode = JsonSerializer.Deserialize<TabActivated>(msg);
                SetCurrentWindowType(taViewMode.viewMode);
            }

            if (messageType == BrowserObserverEvent.CROSS_SECTION_SET.ToString())
            {
                var sc = JsonSerializer.Deserialize<SetCrossSection>(msg);
                CrossSectionSetInViewer(sc.item);
            }

            if (messageType == BrowserObserverEvent.ITEM_HIGHLIGHTED.ToString())
            {
                var itemMessage = JsonSerializer.Deserialize<HighlightItemMsg>(msg);
                TOCItemHighlighted(itemMessage.simpleItem);
            }

            if (messageType == BrowserObserverEvent.ITEM_CREATED.ToString())
            {
                // The three item branches need payload to be a JSON array. AsArray throws
                // InvalidOperationException for an object, and a missing payload throws
                // NullReferenceException.
                var resultArray = jsonObj["payload"].AsArray();
                var items = JsonSerializer.Deserialize<List<SimpleContentItem>>(resultArray);
                TOCItemAdded(items);
            }

            if (messageType == BrowserObserverEvent.ITEM_UPDATED.ToString())
            {
                var resultArray = jsonObj["payload"].AsArray();
                var items = JsonSerializer.Deserialize<List<SimpleContentItem>>(resultArray);
                TOCItemUpdated(items);
            }

            if (messageType == BrowserObserverEvent.ITEM_DELETED.ToString())
            {
                var resultArray = jsonObj["payload"].AsArray();
                var items = JsonSerializer.Deserialize<List<SimpleContentItem>>(resultArray);
                TOCDeleteItem(items);
            }

            if (messageType == BrowserObserverEvent.UPDATE_CURSOR_POINT.ToString())
            {
                // This and the branches after it pass the payload on as a raw JsonObject without
                // checking it. A payload that is not an object makes AsObject throw.
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.UPDATE_CURSOR_POINT, payloadArray);
            }

            if (messageType == BrowserObserverEvent.SEISMIC_INTERPRETATION_STATE_CHANGED.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(
                    BrowserObserverEvent.SEISMIC_INTERPRETATION_STATE_CHANGED,
                    payloadArray);
            }

            if (messageType == BrowserObserverEvent.SEISMIC_INTERPRETATION_POINT_CLICKED.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(
                    BrowserObserverEvent.SEISMIC_INTERPRETATION_POINT_CLICKED,
                    payloadArray);
            }

            if (messageType == BrowserObserverEvent.SEISMIC_INTERPRETATION_SELECT_CLICKED.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(
                    BrowserObserverEvent.SEISMIC_INTERPRETATION_SELECT_CLICKED,
                    payloadArray);
            }

            if (messageType == BrowserObserverEvent.SEISMIC_INTERPRETATION_SET_INTERPRETATION_INDEX.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(
                    BrowserObserverEvent.SEISMIC_INTERPRETATION_SET_INTERPRETATION_INDEX,
                    payloadArray);
            }

            // Never reads the payload, so it raises the event with a null payload even when the
            // viewer sent one.
            if (messageType == BrowserObserverEvent.SEISMIC_INTERPRETATION_EDIT_COMMITED.ToString())
            {
                forwardBrowserObserverUpdatedEvent(
                    BrowserObserverEvent.SEISMIC_INTERPRETATION_EDIT_COMMITED,
                    null);
            }

            if (messageType == BrowserObserverEvent.REMOVE_CURSOR_POINT.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.REMOVE_CURSOR_POINT, payloadArray);
            }

            if (messageType == BrowserObserverEvent.UPDATE_2DVIEW_OUTLINE.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.UPDATE_2DVIEW_OUTLINE, payloadArray);
            }

            if (messageType == BrowserObserverEvent.REMOVE_2DVIEW_OUTLINE.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.REMOVE_2DVIEW_OUTLINE, payloadArray);
            }

            if (messageType == BrowserObserverEvent.UPDATE_CROSS_SECTION_BUFFER.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.UPDATE_CROSS_SECTION_BUFFER, payloadArray);
            }

            if (messageType == BrowserObserverEvent.REMOVE_CROSS_SECTION_BUFFER.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.REMOVE_CROSS_SECTION_BUFFER, payloadArray);
            }

            if (messageType == BrowserObserverEvent.RES_SCENE_EXPORT.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.RES_SCENE_EXPORT, payloadArray);
            }

            if (messageType == BrowserObserverEvent.ZOOM_MAP_TO_VIEWER_RESULT.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.ZOOM_MAP_TO_VIEWER_RESULT, payloadArray);
            }

            if (messageType == BrowserObserverEvent.VIEW_SEISMIC_DOMAIN.ToString())
            {
                JsonObject payloadArray = jsonObj["payload"].AsObject();
                forwardBrowserObserverUpdatedEvent(BrowserObserverEvent.VIEW_SEISMIC_DOMAIN, payloadArray);
            }
        }
        #endregion
        #region pass messages to browser window

        /// <summary>
        /// Public, so code outside the viewer path can raise a BrowserObserverUpdated event with
        /// any JsonObject payload.
        /// </summary>
        public void forwardBrowserObserverUpdatedEvent(BrowserObserverEvent boe, JsonObject payload)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null to invoke. With no subscribers nothing is raised. This pattern
            // repeats in the methods below.
            EventHandler handler = BrowserObserverUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = boe,
                    payload = payload,
                };

                handler(this, e);
            }
        }
        #endregion
        #region browser to TOC messages

        // We handle different types of TOC/UI updates from the brower
        public void TOCDeleteItem(List<SimpleContentItem> itemIds)
        {
            // An empty list still raises an event whose Items is empty.
            List<WPFContentItem> wpfContentItems 
                = itemIds.Select(item => WPFContentItem.FromSimpleItem(item)).ToList();

            EventHandler handler = BrowserTocUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.ITEM_DELETED,
                    Items = wpfContentItems,
                };

                handler(this, e);
            }

            return;
        }

        public void TOCItemUpdated(List<SimpleContentItem> items)
        {
            // ConvertAll does the same as Select(...).ToList() above: one WPFContentItem per
            // incoming item, in the same order.
            List<WPFContentItem> wpfContentItems =
                items.ConvertAll(s => WPFContentItem.FromSimpleItem(s));


            EventHandler handler = BrowserTocUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.ITEM_UPDATED,
                    Items = wpfContentItems,
                };

                handler(this, e);
            }
        }

        public void TOCItemAdded(List<SimpleContentItem> items)
        {
            List<WPFContentItem> wpfContentItems =
                items.ConvertAll(s => WPFContentItem.FromSimpleItem(s));

            EventHandler handler = BrowserTocUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.ITEM_CREATED,
                    Items = wpfContentItems,
                };

                handler(this, e);
            }
        }

        public void TOCItemHighlighted(SimpleContentItem item)
        {
            // Wraps the single item in a one-element list so TOC subscribers always read Items the
            // same way.
            List<WPFContentItem> wpfContentItems = new List<WPFContentItem>();
            wpfContentItems.Add(WPFContentItem.FromSimpleItem(item));

            EventHandler handler = BrowserTocUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.ITEM_HIGHLIGHTED,
                    Items = wpfContentItems,
                };

                handler(this, e);
            }
        }
        #endregion
        #region Browser to Property grid stuff

        /// <summary>
        /// Goes to property-grid subscribers only; payload is the typed ResizedViewportPayload, not
        /// JSON.
        /// </summary>
        public void resizedViewport(ResizedViewportPayload payload)
        {
            EventHandler handler = BrowserObserverUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.RESIZED_VIEWPORT,
                    payload = (object)payload
                };

                handler(this, e);
            }
        }

        /// <summary>
        /// The count is boxed, so subscribers read it with (int)e.payload.
        /// </summary>
        public void windowCountChanged(int count)
        {
            EventHandler handler = BrowserObserverUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.WINDOW_COUNT,
                    payload = (object)count
                };

                handler(this, e);
            }
        }

        #endregion
        #region Browser messages to Property grid

        /// <summary>
        /// Called from outside the viewer path, it also sets the shared ZScale that every instance
        /// sees.
        /// </summary>
        public void SetZScale(double zScale) {
            ZScale = zScale;

            EventHandler handler = BrowserObserverUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.RES_Z_SCALE,
                    payload = (object)zScale,
                };

                handler(this, e);

            }
        }

        /// <summary>
        /// Reaches both audiences with the same SimpleContentItem in payload, not in Items, even on
        /// BrowserTocUpdated. Property-grid subscribers are called first.
        /// </summary>
        public void CrossSectionSetInViewer(SimpleContentItem item)
        {
            EventHandler handler = BrowserObserverUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.CROSS_SECTION_SET,
                    payload = item
                };

                handler(this, e);
            }

            // Builds a second BrowserEventArgs so that a change made by the first group of
            // subscribers does not reach this one.
            EventHandler handler2 = BrowserTocUpdated;
            if (handler2 != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.CROSS_SECTION_SET,
                    payload = item
                };

                handler2(this, e);
            }
        }

        /// <summary>
        /// Only sends the LOAD_PRO_MAP request, with a null payload.
        /// </summary>
        private void AddAllDataFromMap()
        {
            EventHandler handler = BrowserObserverUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.LOAD_PRO_MAP,
                    payload = null
                };

                handler(this, e);

            }
        }

        /// <summary>
        /// Overload for dynamic items. It raises one CROSS_SECTION_SET event per item in list
        /// order, and none for an empty list.
        /// </summary>
        public void CrossSectionSetInViewer(List<ExpandoObject> items)
        {
            foreach (var item in items)
            {
                EventHandler handler = BrowserObserverUpdated;
                if (handler != null)
                {
                    // ExpandoObject implements IDictionary<string, object>, so this cast always
                    // succeeds and subscribers get the members by key.
                    var d = (IDictionary<string, object>)item;
                    EventArgs e = new BrowserEventArgs()
                    {
                        EventType = BrowserObserverEvent.CROSS_SECTION_SET,
                        payload = d
                    };

                    handler(this, e);
                }
            }
        }

        /// <summary>
        /// Both events receive the same BrowserEventArgs instance, so a change made by a
        /// BrowserObserverUpdated subscriber is seen by BrowserTocUpdated subscribers.
        /// </summary>
        public void SetWindowState(ActiveWindow win)
        {
            EventArgs e = new BrowserEventArgs()
            {
                EventType = BrowserObserverEvent.ACTIVE_WINDOW,
                payload = win
            };

            if (BrowserObserverUpdated != null)
                BrowserObserverUpdated(this, e);

            if (BrowserTocUpdated != null)
                BrowserTocUpdated(this, e);
        }

        /// <summary>
        /// Any integer that matches none of the three VIEW_MODE members is reported as
        /// VIEW_MODE_2D, because of the starting value below.
        /// </summary>
        public void SetCurrentWindowType(int view_mode) {
            
            VIEW_MODE viewMode = VIEW_MODE.VIEW_MODE_2D;

            if (view_mode == (int)VIEW_MODE.VIEW_MODE_2D) { viewMode = VIEW_MODE.VIEW_MODE_2D; }
            else if (view_mode == (int)VIEW_MODE.VIEW_MODE_3D) { viewMode = VIEW_MODE.VIEW_MODE_3D; }
            else if (view_mode == (int)VIEW_MODE.VIEW_MODE_LOGVIEWER) { viewMode = VIEW_MODE.VIEW_MODE_LOGVIEWER; }

            EventHandler handler = BrowserObserverUpdated;
            if (handler != null)
            {
                EventArgs e = new BrowserEventArgs()
                {
                    EventType = BrowserObserverEvent.TAB_ACTIVATED,
                    payload = (object)viewMode
                };

                handler(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Static, so the last RES_Z_SCALE from any observer wins. It reads 3.0 until the first one
        /// arrives.
        /// </summary>
        public static double ZScale = 3.0;

        /// <summary>
        /// Property-grid and general viewer events, with data in BrowserEventArgs.payload.
        /// </summary>
        public event EventHandler BrowserObserverUpdated;
        /// <summary>
        /// Table-of-contents events, with data mostly in BrowserEventArgs.Items.
        /// </summary>
        public event EventHandler BrowserTocUpdated;

        /// <summary>
        /// Private wrapper over _logger, set only by the constructor.
        /// </summary>
        private Microsoft.Extensions.Logging.ILogger Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }
    }
}
