/*
 * Holds SEG-Y segment geometry: 3D segments add an inline number with a start and end range, 2D
 * segments add a start and end ensemble range, and both share start and end coordinates, a trace
 * range, a start time and a trace count. The base reports validation through INotifyDataErrorInfo:
 * AddError appends a message and raises ErrorsChanged, after which HasErrors is true.
 */
using System.Collections.Generic;
using System.Collections;
using System;
using System.Linq;
using System.ComponentModel;

namespace Cyvelio.UI
{
    public class SegySegmentInfo3D : SegySegmentInfoBase
  {
    public int inlineNumber { get; set; }
    public int startCrosslinneNumber { get; set; }
    public int endCrosslinneNumber { get; set; }
  }

  public class SegySegmentInfo2D : SegySegmentInfoBase
  {
    public int startEnsembleNumber { get; set; }
    public int endEnsembleNumber { get; set; }

  }

  public class SegySegmentInfoBase : ArcGIS.Desktop.Framework.Contracts.PropertyChangedBase, INotifyDataErrorInfo
  {
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    /// <summary>
    /// Returns the full message list whatever propertyName is passed, including null or empty.
    /// </summary>
    public System.Collections.IEnumerable GetErrors(string propertyName)
    {
      return _errors;
    }

    public bool HasErrors
    {
      get
      {
        return _errors.Any();
      }
    }

    public double startXCoordinate{ get; set; } 
    public double startYCoordinate { get; set; }
    public double endXCoordinate { get; set; }
    public double endYCoordinate { get; set; }
    public int traceStart { get; set; }
    public int traceStop { get; set; }
    public double startTime { get; set; }
    public int traceCount { get; set; }

    private List<string> _errors = new List<string>();

    public void AddError(string error)
    {
      _errors.Add(error);
      // Binding listeners are told the property named "index" changed, whichever property caused
      // the error.
      ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs("index"));
    }
  }



}
