/*
 * Takes a width and height in initialize and is fed sample data as whole timeslices or as single
 * columns. It then returns a polygon placed by an origin and the end points of the first row and
 * the first column.
 */
using System;

using ArcGIS.Core.Geometry;

namespace Cyvelio;

public interface ILivetraceCalculator
{
    void initialize(long width, long height);
    void AddTimeslice(Int32 NCols, Int32 NRows, float[] data);
    void AddCol(Int32 ColNr, Int32 NRows, Int32 Nsamples, float[] data);
    Polygon getPolygon(double origoX, double origoY,
        double endFirstRowX, double endFirstRowY, double endFirstColX, double endFirstColY,
        SpatialReference sref);
}
