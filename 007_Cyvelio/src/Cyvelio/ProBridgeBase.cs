/*
 * Lets script in a browser pane call into ArcGIS Pro through COM-visible bridge objects, and
 * parses the loose argument strings that script sends. WebApiUtils turns id lists and field lists
 * into typed lists. ProAppBridge answers simple queries about version, scene and spatial
 * reference. ProBridgeBase gives derived bridges a logger, a layer lookup and TaskToJSONString.
 * TaskToJSONString either returns a JSON result directly, or returns a request id at once and
 * later passes the result or an error dictionary to the callback under that id.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Cyvelio.FtkDisplay;
using CyvelioModel.Model;
using CyvelioModel.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Cyvelio {
    /// <summary>
    /// Because of Conditional("DEBUG"), calls to Log are dropped from builds without DEBUG defined,
    /// and its body is empty, so even DEBUG builds record nothing.
    /// </summary>
    internal static class BridgeCallTrace {
        // Enable with: dotnet publish -p:DefineConstants="DEBUG;<existing constants>"
        [Conditional("DEBUG")]
        public static void Log(string bridge, [CallerMemberName] string method = "") {
        }
    }

    internal class WebApiUtils {
        /// <summary>
        /// Strips one outer pair of quotes, then parses the rest as a JSON array, adding brackets
        /// if they are missing. For example "\"1, 2, 3\"" becomes "1, 2, 3", then "[1, 2, 3]", then
        /// [1, 2, 3]. An empty string becomes "[]" and an empty list, and non-numeric entries make
        /// JsonSerializer throw.
        /// </summary>
        public static List<long> OidsFromString(string oids) {

            // remove any surrounding quotes

            oids = oids.Trim();
            if (oids.StartsWith("\"") && oids.EndsWith("\"")) {
                oids = oids.Substring(1, oids.Length - 2);
            }

            if (oids.StartsWith("[") && oids.EndsWith("]")) {
                return JsonSerializer.Deserialize<List<long>>(oids);
            } else {
                // assume something like   1, 2, 3, 4   without brackets
                var oids_as_json = string.Format("[{0}]", oids); // make it look like [1, 2, 3 ,4]
                return JsonSerializer.Deserialize<List<long>>(oids_as_json);
            }
        }

        /// <summary>
        /// Null, empty and "*" all give an empty list. Unbracketed input is split on commas without
        /// trimming, so "a, b" gives "a" and " b".
        /// </summary>
        public static List<string> OutFieldsFromString(string strings) {

            if (strings == null) {
                return new List<string>();
            }

            strings = strings.Trim();
            if (strings.StartsWith("\"") && strings.EndsWith("\"")) {
                strings = strings.Substring(1, strings.Length - 2);
            }

            // Checked after quote stripping, so "\"*\"" also yields an empty list.
            if (strings == "" || strings == "*") {
                return new List<string>();
            }

            if (strings.StartsWith("[") && strings.EndsWith("]")) {
                return JsonSerializer.Deserialize<List<string>>(strings);
            } else {

                // assume something like   one,two,three   without brackets
                return strings.Split(',').ToList<string>();
            }
        }
    }

    /// <summary>
    /// AutoDual and ComVisible expose the public methods to script in the pane.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ProAppBridge {
        private ChromePaneView Browser;

        public ProAppBridge(ChromePaneView browser_) {
            Browser = browser_;
        }

        /// <summary>
        /// Ignores its argument and always returns the same fixed text.
        /// </summary>
        public string Request(string req) {
            return "resp ProAppBridge";
        }

        /// <summary>
        /// Reads the version of the process entry assembly, not necessarily this library's, and
        /// returns it as {"version":"..."}.
        /// </summary>
        public string GetVersion() {
            var version_str = Assembly.GetEntryAssembly().GetName().Version.ToString();

            var ver = new Dictionary<string, string> { { "version", version_str } };
            return JsonSerializer.Serialize(ver);
        }

        /// <summary>
        /// Only on startup, and only when the pane's view model sets IgnoreStartupScene, the stored
        /// scene is withheld by returning null.
        /// </summary>
        public string GetScene(bool IsStartup) { // isStartup is passed by value from TS side, not required.
            if (IsStartup) {
                ChromePaneViewModel view = (this.Browser.DataContext as ChromePaneViewModel);
                if (view.IgnoreStartupScene) {
                    return null;
                }
            }
            return Browser.GetBrowserSceneFromSettings();
        }

        /// <summary>
        /// The argument is unused. Returns null when the pane gives no spatial reference.
        /// </summary>
        public string GetSpatialReference(bool tmp) {
            var mLocation = Browser.GetMapSpatialReference();
            if (mLocation == null) {
                return null;
            } else {
                return mLocation.ToJson();
            }
        }

        /// <summary>
        /// Returns the JSON literal true or false.
        /// </summary>
        public string IsValidVdsURL(string url) {
            var is_valid = OpenVDSRasterReader.IsVdsUrl(url);
            return JsonSerializer.Serialize(is_valid);
        }

    }

    // In order to allow the JavaScript to call this object we need the ClassInterface and ComVisible attributes
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ProBridgeBase {
        protected ChromePaneView Browser;
        protected Action<string, object> requestResultcallback;
        private ILogger logger;

        /// <summary>
        /// Searches the map of the map view held by the pane's view model.
        /// </summary>
        protected Layer findLayerByName(string layerName) {
            return LayerUtils.FindLayerByName2((this.Browser.DataContext as ChromePaneViewModel).GetMapView().Map, layerName);
        }

        protected ILogger GetLogger() {
            return this.logger;
        }

        public ProBridgeBase(ChromePaneView browser, Action<string, object> requestResultcallback, ILogger logger_) {
            this.logger = logger_;
            this.Browser = browser;
            this.requestResultcallback = requestResultcallback;
        }

        /// <summary>
        /// Static, so ids are shared by every bridge instance. Post-increment makes the first id
        /// "1".
        /// </summary>
        static long requestCount = 1;

        /// <summary>
        /// Produces {"error": {"message": "Type.Method: msg"}}. Serializing the message escapes any
        /// quotes in it.
        /// </summary>
        protected string makeErrorJson(string errorMsg, string methodtypename, string methodname) {
            var detailedMsg = methodtypename + "." + methodname + ": " + errorMsg;
            return "{\"error\": {\"message\" : " + JsonSerializer.Serialize(detailedMsg) + "}}";
        }

        /// <summary>
        /// Same error shape as makeErrorJson, but as a dictionary for the callback path.
        /// </summary>
        public static Dictionary<string, object> makeErrorDictionary(string errorMsg) {
            var IdictMsg = new Dictionary<string, string>();
            IdictMsg["message"] = errorMsg;

            var IdictErr = new Dictionary<string, object>();
            IdictErr["error"] = IdictMsg;

            return IdictErr;
        }

        private Dictionary<string, object> makeBridgeErrorDictionary(string errorMsg, string methodtypename, string methodname) {
            var detailedMsg = methodtypename + "." + methodname + ": " + errorMsg;
            return makeErrorDictionary(detailedMsg);
        }

        /// <summary>
        /// With async true, the caller gets a request id at once and the continuation delivers the
        /// outcome later. With async false, the call blocks on the task and returns JSON inline.
        /// The calling method's type and name prefix every error message.
        /// </summary>
        public string TaskToJSONString<T>(Task<T> task, System.Reflection.MethodBase callingMethod, bool async = true, string CustomErrorMessage = "") {

            var methodtypename = callingMethod.ReflectedType.Name;
            var methodname = callingMethod.Name;

            if (async) {
                var requestId = (requestCount++).ToString();
                task.ContinueWith(result => {
                    // A task that succeeds but returns null is still reported as an error.
                    if (result.IsCompletedSuccessfully && result.Result != null) {
                        requestResultcallback(requestId, result.Result);
                    } else {
                        var errorMsgString = "";
                        if (result.Exception != null) {
                            if (result.Exception.Message != null) {
                                errorMsgString = result.Exception.Message;
                            }
                            // The stack trace is only logged at trace level and is not sent back
                            // to script.
                            if (result.Exception.StackTrace != null) {
                                //we will log a stack trace if we get one, but won't export that to JavaScript. 
                                GetLogger().LogTrace(errorMsgString + " \n\nStackTrace:\n" + result.Exception.StackTrace + "\n");
                            }


                        } else {
                            if (result.Result != null) {
                                errorMsgString = "ArcGIS Pro exception";
                            } else {
                                errorMsgString = "Task result is null";
                            }
                        }

                        // The custom text is appended directly after the message, with no
                        // separator.
                        if (!string.IsNullOrEmpty(CustomErrorMessage)) {
                            errorMsgString += CustomErrorMessage;
                        }
                        requestResultcallback(requestId, makeBridgeErrorDictionary(errorMsgString, methodtypename, methodname));
                    }
                });
                // The id is stored as a string but written here as a bare JSON number.
                return "{\"requestId\": " + requestId + "}";
            } else {
                try {
                    // Result blocks until the task finishes. A failure surfaces as an exception
                    // whose message becomes the error JSON.
                    return JsonSerializer.Serialize(task.Result);
                } catch (Exception e) {
                    var errorMsgString = e.Message;
                    if (errorMsgString == null) {
                        errorMsgString = "ArcGIS Pro exception";
                    }

                    return makeErrorJson(errorMsgString, methodtypename, methodname);
                }
            }
        }

    }
}
