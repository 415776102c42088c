using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Mapping;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Web;
using Cyvelio.UI.Helpers;

namespace Cyvelio
{
    public class DataServiceInfo
    {
        /// <summary>
        /// Selects the ProUrl route; GetLayerType only yields MAPSERVICE, UNKNOWN, RASTERLAYER,
        /// FEATURELAYER or GROUPLAYER, so FEATURECLASS, RASTERDATASET and SHAPEFILE must be
        /// assigned directly.
        /// </summary>
        public DataServiceType type;
        public string LayerName;

        //MapService specific information of relevance
        public string MapName;
        public string MapURL;
        public string LayerId;
        public Uri ServiceURL;
        /// <summary>
        /// When non-null, ProUrl takes the layer part of the link from this path's second segment
        /// instead of LayerId.
        /// </summary>
        public string LayerCIMPath;

        public string ParentLayerId;
        public string ParentLayerName;
        public string ParentLayerCIMPath;
        public DomainLayerType DomainType;

        public List<long> ids;

        public string token;
        public bool selected;
        public bool display;
        public List<long> displayOids;

        public string CatalogPath;
        public string PhysicalPath;

        public static DataServiceType GetLayerType(Layer layer)
        {
            // Checks run in this order and the first match wins; graphics layers and any unmatched
            // layer class both come back as UNKNOWN.
            if (layer is MapImageLayer)
            {
                return DataServiceType.MAPSERVICE;
            }
            else if (layer is GraphicsLayer)
            {
                return DataServiceType.UNKNOWN;
            }
            else if (layer is BasicRasterLayer)
            {
                return DataServiceType.RASTERLAYER;
            }
            else if (layer is MosaicLayer)
            {
                return DataServiceType.RASTERLAYER;
            }
            else if (layer is FeatureLayer)
            {
                return DataServiceType.FEATURELAYER;
            }
            else if (layer is GroupLayer)
            {
                return DataServiceType.GROUPLAYER;
            }
            else
            {
                return DataServiceType.UNKNOWN;
            }
        }

        public string ProUrl
        {
            get
            {
                // WebUtility.UrlEncode turns spaces into '+' and escapes '&' and '=', so names
                // cannot break the query string; e.g. map "Map 1" becomes Map+1.
                var protocolmapname = System.Net.WebUtility.UrlEncode(MapName);
                var protocollayername = System.Net.WebUtility.UrlEncode(LayerId);
                if (LayerCIMPath != null)
                    protocollayername = System.Net.WebUtility.UrlEncode(SplitCIMURL(LayerCIMPath)[1]);

                switch (type)
                {
                    case DataServiceType.MAPSERVICE:
                        return $"http://pro/mapservicelayer/?map={protocolmapname}&layer={protocollayername}";
                    case DataServiceType.FEATURELAYER:
                        return $"http://pro/featurelayer/?map={protocolmapname}&layer={protocollayername}";
                    case DataServiceType.RASTERLAYER:
                        return $"http://pro/rasterlayer/?map={protocolmapname}&layer={protocollayername}";
                    case DataServiceType.GROUPLAYER:
                        return $"http://pro/grouplayer/?map={protocolmapname}&layer={protocollayername}";
                    case DataServiceType.FEATURECLASS:
                        var gdbUri = new Uri($"file:///{PhysicalPath}");
                        var featureClassName = System.Net.WebUtility.UrlEncode(System.IO.Path.GetFileName(CatalogPath));
                        return $"http://pro/featureclass/?gdb={gdbUri.AbsoluteUri}&featureclass={featureClassName}";
                    case DataServiceType.RASTERDATASET:
                        var rasterUri = new Uri($"file:///{CatalogPath}");
                        return $"http://pro/rasterdataset/?path={rasterUri.AbsoluteUri}";
                    case DataServiceType.SHAPEFILE:
                        var shapefileUri = new Uri($"file:///{CatalogPath}");
                        return $"http://pro/featureclass/?gdb=&featureclass={shapefileUri.AbsoluteUri}";
                    default:
                        // Types without a route, including UNKNOWN, yield an empty string here,
                        // whereas ProUrlFromLayer returns null.
                        return "";
                }
            }
        }

        public static string GetLayerId(Layer layer)
        {
            return GetNameFromCIMPATH(layer.URI);
        }

        public static string GetMapName(Map map)
        {
            return GetMapNameFromCIMPATH(map.URI);
        }

        public static string GetNameFromCIMPATH(string cimpath)
        {
            var splitPath = SplitCIMURL(cimpath);
            return splitPath[1];
        }

        public static string GetMapNameFromCIMPATH(string cimpath)
        {
            var splitPath = SplitCIMURL(cimpath);
            return splitPath[0];
        }

        public static string StripCIMPATH(string cimpath)
        {
            // Every occurrence of CIMPATH= is removed, then everything from the last dot on is
            // dropped: CIMPATH=map/roads.xml gives map/roads. The input must contain a dot,
            // otherwise LastIndexOf returns -1 and Substring throws.
            string result = cimpath.Replace("CIMPATH=", "");
            int idx = result.LastIndexOf(".");
            return result.Substring(0, idx);
        }

        public static List<string> SplitCIMURL(string cimpath)
        {
            string urlserviceblank = StripCIMPATH(cimpath);
            // Requires at least one '/' after stripping, else indexing [1] throws; segments after
            // the second are ignored, so a/b/c yields a and b.
            var mapname = urlserviceblank.Split('/')[0];
            var layername = urlserviceblank.Split('/')[1];

            return new List<string>() { mapname, layername };
        }

        public static string LayerIdFromUrl(string url)
        {
            // Everything after the first '?' is parsed; with no '?' the index is -1 and the whole
            // string is parsed. ParseQueryString URL-decodes values, so ...?map=Map+1&layer=roads
            // returns "Map 1/roads", reversing the encoding in ProUrl.
            int idx = url.IndexOf("?");

            NameValueCollection nvc = HttpUtility.ParseQueryString(url.Substring(idx + 1));

            var mapname = nvc["map"];
            var layername = nvc["layer"];

            if (((mapname != null) && (layername != null)))
                return mapname + "/" + layername;
            else
                return null;
        }

        // Called CIMPath, but is used as a URL
        public static string LayerIdFromLayer(Layer layer)
        {
            return LayerIdFromCIMPath(layer.URI.ToString());
        }

        public static string LayerIdFromCIMPath(string CIMPath)
        {
            var mapname = GetMapNameFromCIMPATH(CIMPath);
            var layername = GetNameFromCIMPATH(CIMPath);
            // Unlike GetLayerId, the result includes the map segment: map/roads rather than roads.
            return mapname + "/" + layername;
        }

        public static string ProUrlFromLayer(Layer layer)
        {
            var type = GetLayerType(layer);
            // Map image layers get no link here, and types other than feature, raster and group
            // layers fall through to null.
            if (type == DataServiceType.MAPSERVICE) // see if can recognize this url
                return null;

            var MapName = GetNameFromCIMPATH(layer.Map.URI);
            var LayerId = GetNameFromCIMPATH(layer.URI);

            var protocolmapname = System.Net.WebUtility.UrlEncode(MapName);
            var protocollayername = System.Net.WebUtility.UrlEncode(LayerId);

            switch (type)
            {
                case DataServiceType.FEATURELAYER:
                    return $"http://pro/featurelayer/?map={protocolmapname}&layer={protocollayername}";
                case DataServiceType.RASTERLAYER:
                    return $"http://pro/rasterlayer/?map={protocolmapname}&layer={protocollayername}";
                case DataServiceType.GROUPLAYER:
                    return $"http://pro/grouplayer/?map={protocolmapname}&layer={protocollayername}";
                default:
                    return null;
            }
        }
        public VIEW_MODE ViewMode = VIEW_MODE.VIEW_MODE_3D;
    }
}
