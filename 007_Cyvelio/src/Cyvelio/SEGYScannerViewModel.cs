/*
 * Turns SEG-Y trace headers into the per-trace vertical offsets used to align the seismic image,
 * and projects map surfaces onto that image as pixel polylines. UpdateVerticalOffsetsSamples sums
 * the enabled header fields and scalars into depth and time offsets, then splits the combined
 * offset into a constant part and integer per-trace sample shifts.
 * CalculateSurfaceIntersectionsPoints rebuilds the surface intersections for the traces in the
 * current image and maps each 3D point to a (trace index, sample) pixel, using the constant offset
 * that UpdateVerticalOffsetsSamples last stored. Both paths share seismic_data's current trace
 * range, segyLoader's header access and the viewer's sample interval and unit.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using Cyvelio.GroundModel.Core.SegyScanner;
using Cyvelio.SeismicDataAccessor;
using static Cyvelio.Segy;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Exception = System.Exception;

namespace Cyvelio
{
    public partial class SEGYScannerViewModel : ArcGIS.Desktop.Mapping.TOCMapPaneProviderPane, INotifyPropertyChanged, IProgressValueCounter
    {


        /// <summary>
        /// Maps every value lazily through UnitConversions.ConvertFromTo, so the conversion runs
        /// only when the result is enumerated, typically by the ToList that follows each call.
        /// </summary>
        private static IEnumerable<double> ConvertUnit(IEnumerable<double> t, VerticalUnit fromUnit, VerticalUnit toUnit)
        {
            // Each element is converted on its own, so the output keeps the input's order and
            // length.
            return t.Select(from_time => UnitConversions.ConvertFromTo(from_time, fromUnit, toUnit));
        }

        /// <summary>
        /// Replaces SurfaceIntersections with the surfaces that cross the line of traces shown in
        /// the current image, passing the previous list to the provider along with the new
        /// coordinates.
        /// </summary>
        public async Task BuildSurfaceIntersectionsSet()
        {

            SpatialReference? spatial_ref = this.SpatialRef;

            if (spatial_ref == null)
            {
                // Clearing keeps stale intersections from being drawn against a map whose spatial
                // reference is gone.
                SurfaceIntersections.Clear(); // remove any previous intersections if we no longer have valid SpatialRef
                return;
            }

            MapView? map_view = this.MapView;

            long start_trace_in_image = 0;
            // The range is inclusive and covers every trace of the current image; with 0 traces
            // the end becomes -1.
            long end_trace_in_image = seismic_data.NumberOfTracesInCurrentImage() - 1;
            long step = 1;

            // Builds one map coordinate per trace in the range (step 1), using the map view
            // position, the optional preview scaler override and the arc-second conversion and
            // coordinate formats set in the viewer.
            List<Coordinate2D> all_unique_surface_coordinates = GetCoordinates(start_trace_in_image,
                end_trace_in_image, step, this.MapViewXPos, MapViewYPos,
                ApplyMapPreviewScalerOverride, MapPreviewScalerOverride,
                ConvertFromSecondsOfArc, x_coordinate_format, y_coordinate_format).ToList();

            IReadOnlyList<SurfaceIntersection> query_result = await this._surfaceIntersectionsProvider.QueryIntersectingSurfacesAsync(all_unique_surface_coordinates,
                spatial_ref, map_view, SurfaceIntersections);
            // The setter is used, so bound views receive the change notification for the new list.
            SurfaceIntersections = query_result.ToList();
        }

        public ImageSource SeimicImageSource
        {
            get => seismic_image_source;
            set
            {
                // After storing the source, a new brush wrapping it is built so views bound to
                // SeismicImageBrush refresh along with the image.
                SetProperty(ref seismic_image_source, value, () => SeimicImageSource);
                ImageBrush image_brush = new ImageBrush(seismic_image_source);
                SeismicImageBrush = image_brush;
            }

        }
        public ImageBrush SeismicImageBrush
        {
            get => seismic_image_brush;
            set
            {
                SetProperty(ref seismic_image_brush, value, () => SeismicImageBrush);
            }
        }

        /// <summary>
        /// Recomputes each intersection's pixel polyline, label anchor and vertical pixel extent; x
        /// is the point's index in Coordinates and y is the fractional sample from the viewer's
        /// vertical axis.
        /// </summary>
        public async Task CalculateSurfaceIntersectionsPoints()
        {
            // The intersection list must be rebuilt first, because the loop below overwrites
            // geometry on whichever list BuildSurfaceIntersectionsSet leaves in
            // SurfaceIntersections.
            await BuildSurfaceIntersectionsSet();
            
            var unit = this.SampleViewerSampleIntervalUnit();
            var v = new VerticalAxis(unit.Domain(), unit, SampleIntervalInViewer);

            // calculate pixel values for each 3D position
            for (int i = 0; i < SurfaceIntersections.Count; i++)
            {
                SurfaceIntersection intersection = SurfaceIntersections[i];
                // Line and TextPoint are reset so a repeated call does not append to geometry from
                // the previous run.
                intersection.Line = new SegmentedPolyLine();
                intersection.TextPoint = new Point(0, 0);
                List<double> pixel_values = new List<double>();

                List<Point3D> points3d = intersection.Coordinates;
                PointCollection point_collection = new PointCollection();

                // Depths are handed to the axis in feet and times in CDPMS, matching the units
                // ZAtSamplePosition uses.
                var converter = v.Domain == SeismicZDomain.Depth ? VerticalUnit.Feet : VerticalUnit.CDPMS;

                for (int j = 0; j < points3d.Count; j++)
                {
                    Point3D point3d = points3d[j];
                    // A null point marks a gap in the surface; the else branch closes the current
                    // segment so the line breaks there instead of joining across it.
                    if (point3d != null)
                    {
                        double x_pos = j;
                        double y_pos = 0;
                        if (v.Domain == SeismicZDomain.Time)
                        {
                            // Surface z is negative downward, so it is negated and the constant
                            // offset subtracted; for example z = -1200 with an offset of 100 gives
                            // 1100 on the axis.
                            double time_at_point = -point3d.z - this.ConstantVerticalOffsetInMS;
                            y_pos = v.SampleAtZ(time_at_point, converter);
                        }
                        else
                        {
                            // In depth the offset is subtracted from z before negating, so z =
                            // -500 with an offset of 20 gives 520.
                            double depth_at_point = -(point3d.z - this.ConstantVerticalOffsetInMS);
                            y_pos = v.SampleAtZ(depth_at_point, converter);
                        }

                        // Points that map above the top of the image (negative sample) are dropped
                        // but do not split the segment, so the neighbours on either side stay
                        // joined.
                        if (y_pos >= 0)
                        {
                            Point pixel_pos = new Point(x_pos, y_pos);
                            point_collection.Add(pixel_pos);
                            pixel_values.Add(y_pos);
                            // (0,0) serves as "not yet set", so the first kept point becomes the
                            // label anchor.
                            if (intersection.TextPoint.X == 0 && intersection.TextPoint.Y == 0)
                            {
                                intersection.TextPoint = pixel_pos;
                            }
                        }
                    }
                    else
                    {
                        if (point_collection.Count() > 0)
                        {
                            intersection.Line.AddPoints(point_collection);
                            point_collection = new PointCollection();
                        }
                    }
                }
                // Flushes the last open segment, since the loop only flushes when it meets a null
                // point.
                if (point_collection.Count() > 0)
                {
                    intersection.Line.AddPoints(point_collection);
                }
                // PixelMin and PixelMax are null when no point landed inside the image, letting
                // callers tell an off-screen surface from one at sample 0.
                intersection.PixelMin = pixel_values.Count == 0 ? null : pixel_values.Min();
                intersection.PixelMax = pixel_values.Count == 0 ? null : pixel_values.Max();
            }
        }
        /// <summary>
        /// Reads one header field for every trace in the whole file, one loader call per trace, and
        /// returns the values indexed by trace number.
        /// </summary>
        private static int[] GetAllTraceHeaderValuesInFile(ISeismicDataAccessor segy_loader, int byteposition, int byte_count)
        {
            long n_traces = segy_loader.NumberOfTraces();

            int[] trace_values = new int[n_traces];

            for (long trace = 0; trace < n_traces; trace++)
            {
                int value = segy_loader.GetTraceHeaderValue(trace, byteposition, byte_count);
                trace_values[trace] = value;
            }
            return trace_values;
        }
        /// <summary>
        /// Zip stops at the shorter input, so with arrays of 10 and 8 values the result has 8;
        /// callers rely on both having the current image's trace count.
        /// </summary>
        public static IEnumerable<double> ElementWiseAddition(IEnumerable<double> a, IEnumerable<double> b)
        {
            IEnumerable<double> c = Enumerable.Zip(a, b, (x, y) => x + y);
            return c;
        }
        /// <summary>
        /// Reads one header field for each trace in the current image, fetching all headers in a
        /// single GetTraceHeaders call and then decoding the field from each byte block.
        /// </summary>
        double[] GetAllTraceHeaderValuesInCurrentImage(int delay_rec_time_byte_pos, int delay_rec_time_byte_pos_width)
        {
            (long item1, long item2) = this.seismic_data.TraceRangeInCurrentImage();

            long number_of_traces_in_current_image = this.seismic_data.NumberOfTracesInCurrentImage();

            double[] trace_values = new double[number_of_traces_in_current_image];

            ISeismicDataAccessor loader = this.segyLoader;

            // The range from TraceRangeInCurrentImage is inclusive, hence item2 + 1; for a range
            // of (100, 149) this requests the 50 headers for traces 100 to 149.
            byte[][] headers = loader.GetTraceHeaders(item1, item2 + 1);

            for (long trace = 0; trace < number_of_traces_in_current_image; trace++)
            {
                // Index 0 is the image's first trace, not the file's first trace, so the result
                // lines up with other per-image arrays.
                byte[] headerBytes = headers[trace];

                double value = loader.GetHeaderValue(headerBytes, delay_rec_time_byte_pos, delay_rec_time_byte_pos_width);
                trace_values[trace] = value;
            }
            return trace_values;
        }

        /// <summary>
        /// Holds the constant part of the vertical offset that UpdateVerticalOffsetsSamples
        /// derives; CalculateSurfaceIntersectionsPoints subtracts it when placing surfaces.
        /// </summary>
        public double ConstantVerticalOffsetInMS
        {
            get => constant_vertical_offset_in_ms;
            set
            {
                SetProperty(ref constant_vertical_offset_in_ms, value, () => ConstantVerticalOffsetInMS);
            }
        }
        public double[] VerticalTimeOffsetsInMS
        {
            get => this.VerticalTimeOffsetsInMS_;
            set
            {
                SetProperty(ref this.VerticalTimeOffsetsInMS_, value, () => VerticalTimeOffsetsInMS);
            }
        }
        /// <summary>
        /// Per-trace integer sample shifts left after the constant part is removed, one entry per
        /// trace in the current image.
        /// </summary>
        public int[] VariableVerticalOffsetSamples
        {
            get => this.variable_vertical_offset_samples;
            set
            {
                SetProperty(ref this.variable_vertical_offset_samples, value, () => VariableVerticalOffsetSamples);
            }
        }
        public double[] VerticalDepthOffsetsInM
        {
            get => this.VerticalDepthOffsetsInM_;
            set
            {
                SetProperty(ref this.VerticalDepthOffsetsInM_, value, () => VerticalDepthOffsetsInM);
            }
        }

        /// <summary>
        /// Gives the time offset of one trace: 0 when delay recording time is not applied, the
        /// constant start time in constant mode (which is checked first), the scaled header value
        /// in byte-position mode, and 0 when neither mode is set.
        /// </summary>
        double CalculateVerticalTimeOffsetInMilliSeconds(long trace)
        {
            double t = 0;

            if (!ApplyDelayRectimeChecked)
            {
                return 0;
            }

            if (this.TraceStartTimeModeIsConstant)
            {
                return this.ConstantTraceStartTime;
            }

            if (this.TraceStartTimeModeIsBytePosition)
            {
                t = ScaledDelayRecTime(trace);
            }
            return t;
        }

        /// <summary>
        /// Array form of the time offset for the current image, starting from zeros so the result
        /// has one entry per trace even when nothing is applied.
        /// </summary>
        double[] CalculateVerticalTimeOffsetsMilliSeconds()
        {
            double[] t_offsets = new double[this.seismic_data.NumberOfTracesInCurrentImage()];

            if( ApplyDelayRectimeChecked == false)
            {
                return t_offsets;
            }

            var range = this.seismic_data.TraceRangeInCurrentImage();

            if (this.TraceStartTimeModeIsBytePosition)
            {
                int dr_byte_position = TraceHeaderFields.DelayRecordingTime.ByteLocation;
                int dr_field_width = (int)TraceHeaderFields.DelayRecordingTime.FieldWidth;
                // Raw delay recording times come from the header position and width that
                // TraceHeaderFields defines.
                var delay_rec_times = this.GetAllTraceHeaderValuesInCurrentImage(dr_byte_position, dr_field_width);


                // Scalars are per trace as well, chosen by the delay-time scalar method.
                var dr_scalars = CalculatedDelayRecTimeScalars();

                // adjust the scale in delay_rec_times:

                delay_rec_times = delay_rec_times.Zip(dr_scalars, (d, s) => d*s).ToArray();


                // Adding to the zero-filled array keeps the result at the image's trace count
                // while combining the mode contributions.
                t_offsets = t_offsets.Zip(delay_rec_times, (d, s) => d + s).ToArray();

            }

            // This is not an else branch, so if both mode flags are set the constant is added on
            // top of the header-based times.
            if (this.TraceStartTimeModeIsConstant)
            {
                t_offsets = t_offsets.Select(t => t + this.ConstantTraceStartTime).ToArray();
            }


            return t_offsets;

        }
        /// <summary>
        /// Sums the header fields enabled by the Use* flags for one trace and multiplies the sum by
        /// that trace's elevation scalar; it returns 0 when depth offsets are not applied.
        /// </summary>
        double CalculateDepthOffset(long trace)
        {
            if (!this.ApplyDepthOffsetsChecked)
            {
                return 0;
            }

            double offset = 0;
            if (UseElevationOfReceiverGroup)
            {
                int erg_byte_pos = TraceHeaderFields.ElevationOfReceiverGroup.ByteLocation;
                int erg_width = (int)TraceHeaderFields.ElevationOfReceiverGroup.FieldWidth;
                double erg = segyLoader.GetTraceHeaderValue(trace, erg_byte_pos, erg_width);
                offset += erg;
            }

            if (UseSurfaceElevationAtSourceLocation)
            {
                int sr_byte_pos = TraceHeaderFields.SurfaceElevationAtSourceLocation.ByteLocation;
                int sr_width = (int)TraceHeaderFields.SurfaceElevationAtSourceLocation.FieldWidth;
                double sr = segyLoader.GetTraceHeaderValue(trace, sr_byte_pos, sr_width);
                offset += sr;
            }

            if (UseSourceDepthBelowSurface)
            {
                int sdbs_byte_pos = TraceHeaderFields.SourceDepthBelowSurface.ByteLocation;
                int sdbs_width = (int)TraceHeaderFields.SourceDepthBelowSurface.FieldWidth;
                double sdbs = segyLoader.GetTraceHeaderValue(trace, sdbs_byte_pos, sdbs_width);
                offset += sdbs;

            }
            if (UseSeismicDatumElevationAtReceiverGroup)
            {
                int sder_byte_pos = TraceHeaderFields.SeismicDatumElevationAtReceiverGroup.ByteLocation;
                int sder_width = (int)TraceHeaderFields.SeismicDatumElevationAtReceiverGroup.FieldWidth;
                double der = segyLoader.GetTraceHeaderValue(trace, sder_byte_pos, sder_width);
                offset += der;
            }
            if (UseSeismicDatumElevationAtSource)
            {
                int des_byte_pos = TraceHeaderFields.SeismicDatumElevationAtSource.ByteLocation;
                int des_width = (int)TraceHeaderFields.SeismicDatumElevationAtSource.FieldWidth;
                double des = segyLoader.GetTraceHeaderValue(trace, des_byte_pos, des_width);
                offset += des;
            }

            if (this.UseWaterColumnHeightAtSourceLocation)
            {
                int whsl_byte_pos = TraceHeaderFields.WaterColumnHeightAtSourceLocation.ByteLocation;
                int whsl_width = (int)TraceHeaderFields.WaterColumnHeightAtSourceLocation.FieldWidth;
                double whsl = segyLoader.GetTraceHeaderValue(trace, whsl_byte_pos, whsl_width);
                offset += whsl;
            }

            if (this.UseWaterColumnHeightAtReceiverGroupLocation)
            {
                int whrg_byte_pos = TraceHeaderFields.WaterColumnHeightAtReceiverGroupLocation.ByteLocation;
                int whrg_width = (int)TraceHeaderFields.WaterColumnHeightAtReceiverGroupLocation.FieldWidth;
                double whrg = segyLoader.GetTraceHeaderValue(trace, whrg_byte_pos, whrg_width);
                offset += whrg;
            }

            // The scalar is applied once to the sum rather than to each field, which is equivalent
            // because every field shares it.
            double scalar = CalculatedElevationScalar(trace);
            offset *= scalar;

            return offset;
        }
        /// <summary>
        /// Array form of the depth offset for the current image: enabled header fields are summed
        /// per trace, scaled, forced non-positive, then shifted by the constant depth if that
        /// option is on.
        /// </summary>
        double[] CalculateDepthOffsets()
        {
            // Starts from zeros so the result has one entry per trace even when no field is
            // enabled.
            double[] offsets = new double[this.seismic_data.NumberOfTracesInCurrentImage()];

            if (!this.ApplyDepthOffsetsChecked)
            {
                return offsets;
            }

            if (UseElevationOfReceiverGroup)
            {
                int erg_byte_pos = TraceHeaderFields.ElevationOfReceiverGroup.ByteLocation;
                int erg_width = (int)TraceHeaderFields.ElevationOfReceiverGroup.FieldWidth;
                double[] erg = GetAllTraceHeaderValuesInCurrentImage(erg_byte_pos, erg_width);
                // Each enabled field adds a full header pass over the image, so cost grows with
                // the number of flags set.
                offsets = ElementWiseAddition(offsets, erg).ToArray();
            }

            if (UseSurfaceElevationAtSourceLocation)
            {
                int sr_byte_pos = TraceHeaderFields.SurfaceElevationAtSourceLocation.ByteLocation;
                int sr_width = (int)TraceHeaderFields.SurfaceElevationAtSourceLocation.FieldWidth;
                double[] sr = GetAllTraceHeaderValuesInCurrentImage(sr_byte_pos, sr_width);
                offsets = ElementWiseAddition(offsets, sr).ToArray();
            }
            if (UseSourceDepthBelowSurface)
            {
                int sdbs_byte_pos = TraceHeaderFields.SourceDepthBelowSurface.ByteLocation;
                int sdbs_width = (int)TraceHeaderFields.SourceDepthBelowSurface.FieldWidth;
                double[] sdbs = GetAllTraceHeaderValuesInCurrentImage(sdbs_byte_pos, sdbs_width);
                offsets = ElementWiseAddition(offsets, sdbs).ToArray();
            }
            if (UseSeismicDatumElevationAtReceiverGroup)
            {
                int sder_byte_pos = TraceHeaderFields.SeismicDatumElevationAtReceiverGroup.ByteLocation;
                int sder_width = (int)TraceHeaderFields.SeismicDatumElevationAtReceiverGroup.FieldWidth;
                double[] der = GetAllTraceHeaderValuesInCurrentImage(sder_byte_pos, sder_width);
                offsets = ElementWiseAddition(offsets, der).ToArray();
            }
            if (UseSeismicDatumElevationAtSource)
            {
                int des_byte_pos = TraceHeaderFields.SeismicDatumElevationAtSource.ByteLocation;
                int des_width = (int)TraceHeaderFields.SeismicDatumElevationAtSource.FieldWidth;
                double[] des = GetAllTraceHeaderValuesInCurrentImage(des_byte_pos, des_width);
                offsets = ElementWiseAddition(offsets, des).ToArray();
            }

            if (UseWaterColumnHeightAtSourceLocation)
            {
                int whsl_byte_pos = TraceHeaderFields.WaterColumnHeightAtSourceLocation.ByteLocation;
                int whsl_width = (int)TraceHeaderFields.WaterColumnHeightAtSourceLocation.FieldWidth;
                double[] whsl = GetAllTraceHeaderValuesInCurrentImage(whsl_byte_pos, whsl_width);
                offsets = ElementWiseAddition(offsets, whsl).ToArray();
            }

            if (UseWaterColumnHeightAtReceiverGroupLocation)
            {
                int whrg_byte_pos = TraceHeaderFields.WaterColumnHeightAtReceiverGroupLocation.ByteLocation;
                int whrg_width = (int)TraceHeaderFields.WaterColumnHeightAtReceiverGroupLocation.FieldWidth;
                double[] whrg = GetAllTraceHeaderValuesInCurrentImage(whrg_byte_pos, whrg_width);
                offsets = ElementWiseAddition(offsets, whrg).ToArray();
            }

            // Example: fields of 3500 and 500 with a scalar of 0.01 give 40 for that trace.
            double[] scalar = CalculatedElevationScalars();
            offsets = offsets.Zip(scalar, (d, s) => d * s).ToArray();

            // Negating the absolute value makes every offset zero or below whatever sign the
            // header used; the 40 above becomes -40.
            offsets = offsets.Select(d => -Math.Abs(d)).ToArray();

            if (this.ConstantDepthOffsetConstantIsChecked)
            {
                // The constant depth is added after the sign step, so with ConstantDepth 10 the
                // -40 above becomes -30 and can end up positive.
                offsets = offsets.Select(d => d + this.ConstantDepth).ToArray();
            }

            return offsets;
        }

        /// <summary>
        /// This Use* flag, like the ones below, decides whether its header field enters both
        /// CalculateDepthOffset and CalculateDepthOffsets.
        /// </summary>
        public bool UseElevationOfReceiverGroup
        {
            get => UseElevationOfReceiverGroup_;
            set
            {
                SetProperty(ref this.UseElevationOfReceiverGroup_, value, () => this.UseElevationOfReceiverGroup);
            }
        }
        public double DepthOffSet_ElevationOfReceiverGroup
        {
            get => DepthOffSet_ElevationOfReceiverGroup_;
            set
            {
                SetProperty(ref this.DepthOffSet_ElevationOfReceiverGroup_, value, () => this.DepthOffSet_ElevationOfReceiverGroup);
            }
        }
        public bool UseSurfaceElevationAtSourceLocation
        {
            get => UseSurfaceElevationAtSourceLocation_;
            set
            {
                SetProperty(ref this.UseSurfaceElevationAtSourceLocation_, value, () => this.UseSurfaceElevationAtSourceLocation);
            }
        }
        public double DepthOffSet_SurfaceElevationAtSourceLocation
        {
            get => DepthOffSet_SurfaceElevationAtSourceLocation_;
            set
            {
                SetProperty(ref this.DepthOffSet_SurfaceElevationAtSourceLocation_, value, () => this.DepthOffSet_SurfaceElevationAtSourceLocation);
            }
        }
        public bool UseSourceDepthBelowSurface
        {
            get => useSourceDepthBelowSurface;
            set
            {
                SetProperty(ref this.useSourceDepthBelowSurface, value, () => this.UseSourceDepthBelowSurface);
            }
        }
        public double DepthOffSet_SourceDepthBelowSurface
        {
            get => DepthOffSet_SourceDepthBelowSurface_;
            set
            {
                SetProperty(ref DepthOffSet_SourceDepthBelowSurface_, value, () => DepthOffSet_SourceDepthBelowSurface);
            }
        }
        public bool UseSeismicDatumElevationAtReceiverGroup
        {
            get => UseSeismicDatumElevationAtReceiverGroup_;
            set
            {
                SetProperty(ref this.UseSeismicDatumElevationAtReceiverGroup_, value, () => this.UseSeismicDatumElevationAtReceiverGroup);
            }
        }
        public double DepthOffSet_SeismicDatumElevationAtReceiverGroup
        {
            get => DepthOffSet_SeismicDatumElevationAtReceiverGroup_;
            set
            {
                SetProperty(ref DepthOffSet_SeismicDatumElevationAtReceiverGroup_, value, () => DepthOffSet_SeismicDatumElevationAtReceiverGroup);
            }
        }

        public bool UseSeismicDatumElevationAtSource
        {
            get => UseSeismicDatumElevationAtSource_;
            set
            {
                SetProperty(ref UseSeismicDatumElevationAtSource_, value, () => UseSeismicDatumElevationAtSource);
            }
        }
        public double DepthOffSet_SeismicDatumElevationAtSource
        {
            get => DepthOffSet_SeismicDatumElevationAtSource_;
            set
            {
                SetProperty(ref DepthOffSet_SeismicDatumElevationAtSource_, value, () => DepthOffSet_SeismicDatumElevationAtSource);
            }
        }

        public bool UseWaterColumnHeightAtSourceLocation
        {
            get => UseWaterColumnHeightAtSourceLocation_;
            set
            {
                SetProperty(ref UseWaterColumnHeightAtSourceLocation_, value, () => UseWaterColumnHeightAtSourceLocation);
            }
        }

        public double DepthOffSet_WaterColumnHeightAtSourceLocation
        {
            get => DepthOffSet_WaterColumnHeightAtSourceLocation_;
            set
            {
                SetProperty(ref DepthOffSet_WaterColumnHeightAtSourceLocation_, value, () => DepthOffSet_WaterColumnHeightAtSourceLocation);
            }
        }

        public bool UseWaterColumnHeightAtReceiverGroupLocation
        {
            get => UseWaterColumnHeightAtReceiverGroupLocation_;
            set
            {
                SetProperty(ref UseWaterColumnHeightAtReceiverGroupLocation_, value, () => UseWaterColumnHeightAtReceiverGroupLocation);
            }
        }
        public double DepthOffSet_WaterColumnHeightAtReceiverGroupLocation
        {
            get => DepthOffSet_WaterColumnHeightAtReceiverGroupLocation_;
            set
            {
                SetProperty(ref DepthOffSet_WaterColumnHeightAtReceiverGroupLocation_, value, () => DepthOffSet_WaterColumnHeightAtReceiverGroupLocation);
            }
        }

        /// <summary>
        /// Builds one elevation scalar per trace in the current image: 1 for None, the user's
        /// ElevationScalar for Value, and the header's elevation scalar field for Byte_Pos.
        /// </summary>
        double[] CalculatedElevationScalars()
        {
            long n = this.seismic_data.NumberOfTracesInCurrentImage();
            if (this.ElevationScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.None)
            {
                var scalars1 = new double[n];
                Array.Fill(scalars1, 1);
                return scalars1;
            }
            if (this.ElevationScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Value)
            {
                var scalars1 = new double[n];
                Array.Fill(scalars1, this.ElevationScalar);
                return scalars1;
            }
            if (this.ElevationScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Byte_Pos)
            {
                int byte_pos = TraceHeaderFields.ElevationScalar.ByteLocation;
                int field_width = (int)TraceHeaderFields.ElevationScalar.FieldWidth;
                return CalculatedScalarsInCurrentImage(byte_pos, field_width);
            }
            // Any other method value falls back to 1, leaving offsets unscaled.
            var scalars = new double[n];
            Array.Fill(scalars, 1);
            return scalars;
        }
        /// <summary>
        /// Same scheme as CalculatedElevationScalars, but for delay recording time, with
        /// DelayRecTimeScalarValue and the header's time scalar field.
        /// </summary>
        double[] CalculatedDelayRecTimeScalars()
        {
            long n = this.seismic_data.NumberOfTracesInCurrentImage();
            if (this.DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.None)
            {
                var scalars1 = new double[n];
                Array.Fill(scalars1, 1);
                return scalars1;
            }
            if (this.DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Value)
            {
                var scalars1 = new double[n];
                Array.Fill(scalars1, this.DelayRecTimeScalarValue);
                return scalars1;
            }
            if (this.DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Byte_Pos)
            {
                int byte_pos = TraceHeaderFields.TimeScalar.ByteLocation;
                int field_width = (int)TraceHeaderFields.TimeScalar.FieldWidth;
                return CalculatedScalarsInCurrentImage(byte_pos, field_width);
            }
            var scalars = new double[n];
            Array.Fill(scalars, 1);
            return scalars;

        }

        /// <summary>
        /// Reads a scalar field for every trace in the current image and turns each raw value into
        /// a multiplier through ApplyScalar applied to 1.
        /// </summary>
        double[] CalculatedScalarsInCurrentImage(int byte_pos, int field_width)
        {
            long number_of_traces = this.seismic_data.NumberOfTracesInCurrentImage();

            var tr = this.seismic_data.TraceRangeInCurrentImage();
            var scalars = this.GetAllTraceHeaderValuesInCurrentImage(byte_pos, field_width);
            return scalars.Select(s => ApplyScalar(1, s)).ToArray();
        }
        /// <summary>
        /// Converts each offset from rec_time_unit into the viewer's sample interval unit, then
        /// into a fractional sample index on the viewer's vertical axis.
        /// </summary>
        double[] ConvertTimeInMilliSecondsToSamples(double[] times, VerticalUnit rec_time_unit)
        {
            double[] samples = new double[times.Length];
            double samples_in_viewer = this.SampleIntervalInViewer;
            VerticalUnit unit = this.SampleViewerSampleIntervalUnit();
            VerticalAxis v = new VerticalAxis(unit.Domain(), unit, samples_in_viewer);

            for (int i = 0; i < times.Length; i++)
            {
                double time = times[i];

                // In the depth domain the caller passes Feet here, so the same path converts
                // depths despite the method's name.
                double converted_time = UnitConversions.ConvertFromTo(time, rec_time_unit, unit);

                double time_as_samples = v.SampleAtZ(converted_time);

                samples[i] = time_as_samples;
            }
            return samples;
        }
        /// <summary>
        /// Recomputes depth and time offsets for the current image, merges them into one vertical
        /// offset per trace in the viewer's domain, and splits that into ConstantVerticalOffsetInMS
        /// and per-trace integer shifts in VariableVerticalOffsetSamples.
        /// </summary>
        public void UpdateVerticalOffsetsSamples()
        {
            // Depth offsets are stored first because the time branch below reads them through the
            // property.
            this.VerticalDepthOffsetsInM = this.CalculateDepthOffsets();
            this.VerticalTimeOffsetsInMS = this.CalculateVerticalTimeOffsetsMilliSeconds();

            double[] offset_times_including_depth_offsets_converted_to_ms = new double[this.VerticalTimeOffsetsInMS.Length];

            VerticalUnit rec_time_unit = VerticalUnit.CDPMS; // default value
            if (DomainIsTime())
            {
                rec_time_unit = VerticalUnit.CDPMS;

                double vel = SoundVelocity;
                // Depths go to two-way time with SoundVelocity; the result is treated as CDP and
                // converted to CDPMS so it can be added to the millisecond time offsets.
                var converted_depth_offsets = this.VerticalDepthOffsetsInM.Select(d => Cyvelio.GroundModel.Core.SegyScanner.TimeDepthConverter.DepthToTwt(d, vel))
                    .ToList();
                converted_depth_offsets = ConvertUnit(converted_depth_offsets, VerticalUnit.CDP, VerticalUnit.CDPMS).ToList();

                offset_times_including_depth_offsets_converted_to_ms = ElementWiseAddition(this.VerticalTimeOffsetsInMS, converted_depth_offsets).ToArray();
            }
            // When neither domain check is true, the combined array stays all zeros and only the
            // stored depth and time offsets change.
            if (DomainIsDepth()) // domain = depth
            {
                rec_time_unit = VerticalUnit.Feet;
                // Filling changes the stored array in place, so no property change notification is
                // raised for these zeros.
                Array.Fill(VerticalTimeOffsetsInMS, 0);
                Array.Fill(offset_times_including_depth_offsets_converted_to_ms, 0);
            }


            double max = offset_times_including_depth_offsets_converted_to_ms.Max();

            // The helper returns a shifted list and a value; the list becomes the per-trace shifts
            // and the value becomes the constant offset.
            var offset_times_and_min_value = SEGYScannerViewModelUtils.ShiftToZeroMin(offset_times_including_depth_offsets_converted_to_ms.ToList());
            var offset_times_in_s_shifted = offset_times_and_min_value.Item1.ToArray();

            var as_samples = ConvertTimeInMilliSecondsToSamples(offset_times_in_s_shifted, rec_time_unit);

            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 samples
            // becomes 2 and 3.5 becomes 4.
            int[] as_int = as_samples.Select(d => Convert.ToInt32(d)).ToArray();

            double constant_offset_in_ms = offset_times_and_min_value.Item2;
            // The constant is stored before the sample shifts, and
            // CalculateSurfaceIntersectionsPoints reads it to place surfaces.
            this.ConstantVerticalOffsetInMS = constant_offset_in_ms;

            this.VariableVerticalOffsetSamples = as_int;
        }

        /// <summary>
        /// Per-trace form of CalculatedDelayRecTimeScalars, reading the time scalar header of only
        /// this trace in Byte_Pos mode and returning 1 for None or any other method.
        /// </summary>
        public double CalculateDelayRecTimeScalar(long trace)
        {
            if (this.DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.None)
            {
                return 1;
            }
            if (this.DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Value)
            {
                return this.DelayRecTimeScalarValue;
            }
            if (this.DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Byte_Pos)
            {
                int byte_pos = TraceHeaderFields.TimeScalar.ByteLocation;
                int field_width = (int)TraceHeaderFields.TimeScalar.FieldWidth;
                double scalar = this.segyLoader.GetTraceHeaderValue(trace, byte_pos, field_width);
                scalar = ApplyScalar(1, scalar);
                return scalar;
            }
            return 1;
        }

        /// <summary>
        /// Raw delay recording time of one trace times its delay-time scalar; a header value of 250
        /// with a scalar of 1 gives 250.
        /// </summary>
        public double ScaledDelayRecTime(long trace)
        {

            int drt_byte_pos = TraceHeaderFields.DelayRecordingTime.ByteLocation;
            int drt_field_width = (int)TraceHeaderFields.DelayRecordingTime.FieldWidth;
            double value = this.segyLoader.GetTraceHeaderValue(trace, drt_byte_pos, drt_field_width);
            double scalar = CalculateDelayRecTimeScalar(trace);
            return value * scalar;
        }

        public double ScaledDepthBelowSurface(long trace)
        {
            int dbs_byte_pos = TraceHeaderFields.SourceDepthBelowSurface.ByteLocation;
            int dbs_field_width = (int)TraceHeaderFields.SourceDepthBelowSurface.FieldWidth;

            return ScaledDepth(trace, dbs_byte_pos, dbs_field_width);
        }
        /// <summary>
        /// Multiplies a header field by the trace's elevation scalar, so any elevation or depth
        /// field can be scaled the same way.
        /// </summary>
        public double ScaledDepth(long trace, int byte_pos, int width)
        {
            double value = this.segyLoader.GetTraceHeaderValue(trace, byte_pos, width);
            double dbs_scalar = CalculatedElevationScalar(trace);
            return value * dbs_scalar;
        }

        /// <summary>
        /// Converts a sample index into a vertical value from the top of the image, in feet for
        /// depth or CDPMS for time, without adding any offset.
        /// </summary>
        public double ZAtSamplePosition(double sample)
        {
            double samples_in_viewer = this.SampleIntervalInViewer;
            VerticalUnit unit = this.SampleViewerSampleIntervalUnit();
            VerticalUnit unit_to_use = unit.Domain() == SeismicZDomain.Depth ? VerticalUnit.Feet : VerticalUnit.CDPMS;
            // The sample interval is converted into the same units
            // CalculateSurfaceIntersectionsPoints uses, so both stay consistent.
            double converted = Cyvelio.GroundModel.Core.SegyScanner.UnitConversions.ConvertFromTo(samples_in_viewer, unit, unit_to_use);

            // For example, an interval that converts to 4 CDPMS at sample 10 gives 40.
            return sample * converted;
        }
    }
}
