/*
 * Defines the options of a raster calculator: how the output extent and the cell size are taken
 * from the inputs, and which arithmetic operation is applied. Each value is labelled by its
 * Description attribute.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using System.ComponentModel;

namespace Cyvelio;

public enum RasterExtentType
{
  [Description("First Of - Use extent of first input raster")]
  FirstOf,
  [Description("Intersection Of - Use minimum area common to all inputs")]
  IntersectionOf,
  [Description("Union Of - Use combined extent of all inputs")]
  UnionOf,
  [Description("Last Of - Use extent of last input raster")]
  LastOf
}

/// <summary>
/// Values are implicit and run from 0 to 4 in the listed order, so FirstOf is
/// default(RasterCellSizeType).
/// </summary>
public enum RasterCellSizeType
{
  [Description("First Of - Use cell size of first input raster")]
  FirstOf,
  [Description("Min Of - Use minimum cell size of inputs")]
  MinOf,
  [Description("Max Of - Use maximum cell size of inputs")]
  MaxOf,
  [Description("Mean Of - Use average cell size of inputs")]
  MeanOf,
  [Description("Last Of - Use cell size of last input raster")]
  LastOf
}

/// <summary>
/// SubtractBA and SubtractAB differ only in operand order, as their labels show; implicit values
/// start at 0 with MultiplyByNegativeOne and end at 8 with Custom.
/// </summary>
public enum RasterCalculatorOperation
{
  [Description("Multiply by -1")]
  MultiplyByNegativeOne,
  [Description("Subtract (B - A)")]
  SubtractBA,
  [Description("Subtract (A - B)")]
  SubtractAB,
  [Description("Add (A + B)")]
  Add,
  [Description("Multiply (A * B)")]
  Multiply,
  [Description("Divide (A / B)")]
  Divide,
  [Description("Add Constant")]
  AddConstant,
  [Description("Multiply by Constant")]
  MultiplyConstant,
  [Description("Custom Expression")]
  Custom
}
