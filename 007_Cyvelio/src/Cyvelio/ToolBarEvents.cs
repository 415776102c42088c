/*
 * Payload for a toolbar event. EventType decides which fields apply, such as BufferDistance for
 * SET_BUFFER_DISTANCE as sent by the buffer spin box.
 */
using Cyvelio.Services;
using System;
using ArcGIS.Desktop.Mapping;
using System.Collections.Generic;
using ArcGIS.Desktop.Framework.Contracts;
namespace Cyvelio {
  public class ToolBarEventArgs : EventArgs {
    public ToolBarEvent EventType;
    public bool Checked;
    public double ZScale;
    public string SceneObject;
    public List<DataServiceInfo> DataInfo;
    public Dictionary<BasicFeatureLayer, List<long>> Features;
    public Dictionary<string, object> AutotrackParams;
    public MapView MView;
    public BasicFeatureLayer CrossLineLayer;
    public long CrossLineOID;
    public double BufferDistance;
  }
  public class ToolBarEvents {
    public ToolBarEvents() {
    }
  }
}
