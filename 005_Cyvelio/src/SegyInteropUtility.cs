/*
 * Declares progress delegates, one of them for native callers, and numeric codes for finalize
 * actions, Z units and unit dimensions. The codes are grouped by thousands: 2000s for dimensions,
 * 3000s for finalize actions and time units, 4000s for depth units and 5000s for dataset vertical
 * units. Many names are aliases that share one value.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyvelio;

/// <summary>
/// Cdecl fixes the calling convention so the delegate can be marshalled as a native function
/// pointer; the delegate must be kept alive for as long as native code holds that pointer.
/// </summary>
[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
public delegate int InteropProgressCallback(Int64 done, Int64 total);

public delegate bool ProgressDelegate(Int64 done, Int64 total);

public enum FinalizeAction
{
  Delete = 3001,
  Keep = 3002,
  BuildIncremental = 3003,
  BuildFull = 3004,
  BuildNoHistogram = 3005,

  /// <summary>
  /// BuildDefault repeats 3004, so BuildDefault, BuildFull and ProduceAll are one value and cannot
  /// be told apart once stored.
  /// </summary>
  BuildDefault = 3004,
  ProduceAll = BuildFull
}

public enum ZUnit
{
  [System.ComponentModel.Description("Undefined")]
  undefined = 0,

  //Time units
  [System.ComponentModel.Description("milliseconds (ms)")]
  ms = 3001,
  [System.ComponentModel.Description("microseconds (us)")]
  us = 3002,
  [System.ComponentModel.Description("nanoseconds (ns)")]
  ns = 3003,
  [System.ComponentModel.Description("picoseconds (ps)")]
  ps = 3004,

  //Depth units
  [System.ComponentModel.Description("meters (m)")]
  m = 4001,
  [System.ComponentModel.Description("centimeters (cm)")]
  cm = 4002,
  [System.ComponentModel.Description("millimeters (mm)")]
  mm = 4003,
  [System.ComponentModel.Description("feet (ft)")]
  ft = 4004,

  //Names used by other callers for the same units
  METER = m,
  Meters = m,
  metres = m,
  MS = ms,
  /// <summary>
  /// Unknown, unknown, Unset and Unspecified all equal undefined (0), the default value of a ZUnit
  /// field.
  /// </summary>
  Unknown = undefined,
  unknown = undefined,
  Unset = undefined,
  Unspecified = undefined,

  //Vertical units of dataset metadata
  U_M = 5001,
  U_KM_m = 5002,
  U_Ft_i = 5003,
  U_Ft_us = 5004,
  U_FT = 5005,
  U_Ac = 5006,
  U_N = 5007,
  U_Td = 5008
}

public enum UnitDimension
{
  [System.ComponentModel.Description("Undefined")]
  undefined = 0,

  //Time units (base unit ms)
  [System.ComponentModel.Description("Time")]
  time = 2001,
  //Depth units
  [System.ComponentModel.Description("Depth")]
  depth = 2002,
  [System.ComponentModel.Description("Elevation")]
  Elevation = 2003,

  //Names used by other callers for the same dimensions
  None = undefined,
  Unknown = undefined,
  Unspecified = undefined,
  TIME = time,
  Time = time,
  DEPTH = depth,
  Depth = depth,
  /// <summary>
  /// Distance, LengthOrDepth and DepthMBRT all equal depth (2002), so a stored value cannot recover
  /// which name was used.
  /// </summary>
  Distance = depth,
  LengthOrDepth = depth,
  DepthMBRT = depth,
  AltitudeMSLm = Elevation
}
