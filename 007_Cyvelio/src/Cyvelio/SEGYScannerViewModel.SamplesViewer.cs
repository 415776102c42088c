/*
 * Loads seismic samples from a SEG-Y file into an OpenCV image, shows their statistics and
 * histograms, and turns mouse positions in the section viewer into trace, sample, amplitude,
 * coordinate, time and depth readouts. ExecuteLoadSamplesCommand builds either a 3D volume or a 2D
 * line on a QueuedTask, stores it in seismic_data, and hands the returned image to
 * SetSeismicSamples. SetSeismicSamples then computes min/max, mean and standard deviation, renders
 * the full histogram, sets the range sliders and renders the ranged histogram. UpdateMouseTracking
 * reads the shared state left by these steps: the per-trace vertical offset arrays, seismic_data
 * and the header byte positions. The file also holds the import browse dialogs, the inline
 * navigation commands and helpers that write a SEG-Y file out as a raster image.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Editing.Attributes;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using CoordinateSystemAddin.UI;
using Cyvelio.GroundModel.Core.SegyScanner;
using Cyvelio.OpenCVUtilities;
using Cyvelio.SEGYWritingAddin.Utilities;
using Cyvelio.SeismicDataAccessor;
using Cyvelio.SeismicDataAccessor.Segy2DataAccessor;
using Cyvelio.SeismicDataAccessor.Segy4DataAccessor;
using Cyvelio.SeismicDataAccessor.Segy5DataAccessor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using OpenCvSharp;
using nietras.SeparatedValues;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;


namespace Cyvelio
{
    public partial class SEGYScannerViewModel : TOCMapPaneProviderPane, INotifyPropertyChanged, IProgressValueCounter 
    {

        #region DepthOffset

        /// <summary>
        /// Exposes an array of source depths below the surface for binding; SetProperty raises the
        /// change notification named by the lambda.
        /// </summary>
        public double[] DepthOffSet_SourceDepthsBelowSurface
        {
            get => depth_offset_depth_below_surface;
            set => SetProperty(ref depth_offset_depth_below_surface, value, () => DepthOffSet_SourceDepthsBelowSurface);
        }

        #endregion

        #region Sound Velocity

        /// <summary>
        /// Velocity passed to TimeDepthConverter.TwtToDepth when UpdateMouseTracking turns a cursor
        /// time into a depth in the time domain.
        /// </summary>
        public double SoundVelocity
        {
            get => soundVelocity;
            set => SetProperty(ref soundVelocity, value, () => SoundVelocity);
        }

        #endregion

        #region Show surface intersections

        public bool ShowSurfaceIntersections
        {
            get => show_surface_intersections;
            set => SetProperty(ref show_surface_intersections, value, () => ShowSurfaceIntersections);
        }

        #endregion

        #region update from properties

        /// <summary>
        /// Runs only for a loaded 3D scan. The cache is rebuilt after the byte positions change so
        /// that inline and crossline lookups use the new header fields.
        /// </summary>
        private void UpdateSampleViewerInlineCrosslines()
        {
            if (SamplesAreLoaded && ScanDimensionIs3D)
            {
                seismic_3d_volume.SetInlineCrosslineBytePositions(ScanInfoInlineBytePosition, ScanInfoCrosslineBytePosition);
                seismic_3d_volume.BuildCache();
            }
        }

        /// <summary>
        /// Builds one value per trace in the file, rising linearly from 0 toward final_sample_start
        /// without reaching it. Example: final_sample_start 1000 and 4 traces give an increment of
        /// 250 and the values 0, 250, 500, 750. Casting to int truncates fractional values toward
        /// zero.
        /// </summary>
        private  List<int> CreateTestDelayRecTimeSamples(int final_sample_start)
        {
            long N = NumberOfTracesInFile;
            // The division is done in double, so with zero traces the increment is infinite, the
            // loop never runs, and the list comes back empty.
            double increment = (double)final_sample_start / (double)N;

            int[] arr = new int[N];

            for (long i = 0; i < N; i++) {
                double value = increment * i;
                arr[i] = (int)value;
            }

            return arr.ToList();
        }




        /// <summary>
        /// Returns histogram_height_width as text.
        /// </summary>
        public string HistogramWidthHeight => histogram_height_width.ToString();

        public double SampleMin
        {
            get => sample_min;
            set => SetProperty(ref sample_min, value, () => SampleMin);
        }

        public double SampleMax
        {
            get => sample_max;
            set => SetProperty(ref sample_max, value, () => SampleMax);
        }

        public double SampleMean
        {
            get => sample_mean;
            set => SetProperty(ref sample_mean, value, () => SampleMean);
        }

        public double SampleStdDev
        {
            get => sample_stddev;
            set => SetProperty(ref sample_stddev, value, () => SampleStdDev);
        }

        public string SamplesImageWidth
        {
            get => samples_image_width;
            set => SetProperty(ref samples_image_width, value, () => SamplesImageWidth);
        }

        /// <summary>
        /// Writes the backing field directly rather than going through the SamplesViewerScaleIndex
        /// setter, so SetProperty is not called.
        /// </summary>
        public void ResetSamplesViewerScaleIndex()
        {
            current_sample_scales = 2;
        }

        public int SamplesViewerScaleIndex
        {
            get => current_sample_scales;
            set => SetProperty(ref current_sample_scales, value, () => SamplesViewerScaleIndex);
        }

        /// <summary>
        /// Maps a sample value to an x pixel with the clamped mapper built in InitSamplesHistogram,
        /// which maps the data range onto 0..255. It then returns a vertical line from y 0 to y
        /// 200. Values outside the data range are clamped to the edges.
        /// </summary>
        private LineGeometry CreateHistogramRuler(double samplevalue)
        {
            double x = sampleToHistogramXPixelMapper(samplevalue);
            var line = new LineGeometry
            {
                StartPoint = new System.Windows.Point(x, 0),
                EndPoint = new System.Windows.Point(x, 200)
            };
            return line;
        }

        /// <summary>
        /// Moves the lower marker on the histogram to the current lower slider value.
        /// </summary>
        private void UpdateMinimumSampleHistogramRuler()
        {
            double min_sample = MinimumSampleRangeSliderValue;
            var line = CreateHistogramRuler(min_sample);

            // update ruler (min)
            HistogramLineMin = line;
        }


        /// <summary>
        /// Moves the upper marker on the histogram to the current upper slider value.
        /// </summary>
        private void UpdateMaximumSampleHistogramRuler()
        {
            double max_sample = MaximumSampleRangeSliderValue;
            var line = CreateHistogramRuler(max_sample);

            // update ruler (max)
            HistogramLineMax = line;
        }

        /// <summary>
        /// Rebuilds statistics and histograms after the displayed image changes, for example after
        /// a new inline is chosen. It passes false so that the user's slider range is kept while
        /// the slider limits follow the new data.
        /// </summary>
        private void UpdateHistogramsFromCurrentImageChanged()
        {
            // The kept samples are reloaded from the new image, which the section is redrawn from.
            using (Mat samples_mat = seismic_data.CurrentImage())
                samples_mat.ConvertTo(seismic_image, MatType.CV_32FC1);
            bool updateSliderValues = false;
            // This must run before UpdateRangedHistogram, because it resets the slider limits that
            // the ranged histogram reads.
            InitSamplesHistogram(updateSliderValues);
            UpdateRangedHistogram();

            UpdateFromSampleRangeChange(); // this should adjust the histograms too
            UpdateVerticalOffsetsSamples();
        }


        /// <summary>
        /// Takes min/max and mean/stddev from seismic_data, builds the sample-to-pixel mapper, and
        /// renders the same full-range histogram into both the plain and the adjusted image
        /// sources. It also sets both sliders' limits to [min, max]. With updateSliderValues true,
        /// the sliders start at mean ± 2σ instead of keeping their values.
        /// </summary>
        private void InitSamplesHistogram(bool updateSliderValues)
        {


            double[] result = seismic_data.MinMax();

            double min = result[0];
            double max = result[1];

            SampleMin = min;
            SampleMax = max;

            // Later ruler positions depend on this mapper, so it is rebuilt whenever the data
            // range changes.
            sampleToHistogramXPixelMapper = OpenCVUtils.CreateLinearMappingClamped(min, max,
                  0, 255);



            double[] moments = seismic_data.MeanStdDev();

            double mean = moments[0];
            double stddev = moments[1];

            SampleMean = mean;
            SampleStdDev = stddev;

            // The histogram is computed over all tiles between the data min and max. The Mat is
            // disposed once the bins have been copied out.
            using (var hist = OpenCVUtils.CalculateHistogram(seismic_data.GetTiles(), min, max))
            {

                var bins = MatHistogramToBins(hist, min, max);

                SamplesHistogramImageSource =
                _histogramRenderer.Render(bins, histogram_height_width, histogram_height_height);

                SamplesHistogramImageSourceAdjusted =
                   _histogramRenderer.Render(bins, histogram_height_width, histogram_height_height);




                // Both sliders share the full data range as their limits; whether min stays below
                // max is left to the slider values.
                MinimumSampleRangeSliderMinimum = min;
                MinimumSampleRangeSliderMaximum = max;

                MaximumSampleRangeSliderMinimum = min;
                MaximumSampleRangeSliderMaximum = max;


                if (updateSliderValues)
                {

                    minimum_sample_range_slider_value = mean - stddev;
                    maximum_sample_range_slider_value = mean + stddev;

                    MinimumSampleRangeSliderValue = mean - 2 * stddev;
                    MaximumSampleRangeSliderValue = mean + 2 * stddev;


                    // ZeroCenteredSampleRangeSliderValue
                    // Max ± p × max = ±2σ
                    // σ/max = p/2
                    // 2σ/max = p
                    // 100 * 2 * sigma / max = p

                    if (SampleMin < 0.0 && SampleMax > 0.0)
                    {
                        // Percentage of SampleMax covered by 2σ, from the derivation above.
                        // Example: σ = 50 and SampleMax = 1000 give 100 × 100 / 1000 = 10. It is
                        // set only when the data spans zero, so SampleMax is positive here and the
                        // division is defined.
                        var c = 100 * (2 * stddev) / (SampleMax);
                        ZeroCenteredSampleRangeSliderValue = c;

                    }
                }


                // Notified by hand because SamplesContainZero has no setter call in this method.
                NotifyPropertyChanged(nameof(SamplesContainZero));

            }
        }




        /// <summary>
        /// Renders only the adjusted histogram, with bins spread between the current slider values
        /// instead of the data limits. This is how narrowing the sliders zooms the histogram while
        /// the full one stays fixed.
        /// </summary>
        public void UpdateRangedHistogram()
        {

            double hist_min = MinimumSampleRangeSliderValue;
            double hist_max = MaximumSampleRangeSliderValue;

            using (var hist = OpenCVUtils.CalculateHistogram(seismic_data.GetTiles(),
                hist_min, hist_max))
            {

                var bins = MatHistogramToBins(hist, hist_min, hist_max);

                SamplesHistogramImageSourceAdjusted =
                   _histogramRenderer.Render(bins, histogram_height_width, histogram_height_height);
            }

        }


        /// <summary>
        /// Copies one float count per Mat row into an int array. The cast truncates, and the bin
        /// count is taken from hist.Rows. The float range is stored with the counts so the renderer
        /// knows the value span of the bins.
        /// </summary>
        private static HistogramBins MatHistogramToBins(
     Mat hist,
     double min,
     double max)
        {
            int binCount = hist.Rows;

            int[] counts = new int[binCount];

            for (int i = 0; i < binCount; i++)
                counts[i] = (int)hist.Get<float>(i);

            return new HistogramBins(counts,
                                     (float)min,
                                     (float)max);
        }

        /// <summary>
        /// Entry point after a fresh load. It converts the samples to 32-bit float into
        /// seismic_image, then sets the slider values from the statistics (true), renders both
        /// histograms, and applies the range and vertical offsets in the same order as
        /// UpdateHistogramsFromCurrentImageChanged.
        /// </summary>
        private void SetSeismicSamples(Mat samples_mat)
        {

            Logger.LogTrace($"Converting samples image to float32...");
            samples_mat.ConvertTo(seismic_image, MatType.CV_32FC1);
            Logger.LogTrace($"Samples converted to image");



            bool updateSliderValues = true;
            InitSamplesHistogram(updateSliderValues);
            UpdateRangedHistogram();
            UpdateFromSampleRangeChange();
            UpdateVerticalOffsetsSamples();
        }

        /// <summary>
        /// Turns a cursor position in screen traces and samples into the readouts for the status
        /// panel. Screen samples are shifted back by the trace's vertical offset before anything is
        /// read. Trace and sample numbers are shown 1-based, with 0 meaning outside the data.
        /// Header coordinates, time/depth offsets, elevations and the map cursor all follow from
        /// the global trace.
        /// </summary>
        public void UpdateMouseTracking(long screen_trace, int screen_sample)
        {

            int sample = screen_sample;

            // Removes the per-trace shift. Example: screen sample 120 on a trace shifted by 20
            // gives file sample 100, which is shown as 101. Traces outside the offset array are
            // left unshifted.
            if (screen_trace >= 0 && screen_trace < VariableVerticalOffsetSamples.Length)
                sample = screen_sample - VariableVerticalOffsetSamples[screen_trace];

            long global_trace = seismic_data.CurrentImageTraceToGlobalTrace(screen_trace);
            // Global traces are zero-based; the displayed trace number adds one.
            long mouse_trace = global_trace + 1;
            SampleViewerMouseTrace = mouse_trace;

            // The amplitude is read only when both the sample and the screen trace fall inside the
            // data; otherwise it shows 0.
            if (sample >= 0 && sample < NumberOfSamplesInTrace &&

               screen_trace >= 0 && screen_trace < seismic_data.NumberOfTracesInCurrentImage())
            {

                float amplitude = seismic_data.GetSample(global_trace, sample);

                SampleViewerMouseAmplitude = amplitude;
            }
            else
                SampleViewerMouseAmplitude = 0;

            if (sample >= 0 && sample < NumberOfSamplesInTrace)
            {
                SampleViewerMouseSampleInFile = sample + 1;
            }
            else
            {

                SampleViewerMouseSampleInFile = 0;
            }




            int xposition = MapViewXPos;
            int yposition = MapViewYPos;

            bool convert_arcseconds = ConvertFromSecondsOfArc;

            // Selectors 0 to 2 replace only the X byte position with a fixed header position. Y
            // keeps MapViewYPos in every case, and selector 3 uses both custom positions.
            if (MapViewXPosSelector == 0) xposition = 73; // u s r midpt
            if (MapViewXPosSelector == 1) xposition = 81; // u s r midpt
            if (MapViewXPosSelector == 2) xposition = 181; // ffid
            if (MapViewXPosSelector == 3) { xposition = MapViewXPos; yposition = MapViewYPos; }// custom


            // Scalars are applied when either ApplyScalars or the override is on. The override
            // scalar is passed only when the override is active; otherwise 1 is passed.
            double mouse_x = ReadCoordinateValue(global_trace, xposition, (CoordinateFormat)XCoordinateFormatSelector,
                ApplyScalars || ApplyMapPreviewScalerOverride,
                 ApplyMapPreviewScalerOverride,
                ApplyMapPreviewScalerOverride ? MapPreviewScalerOverride : 1
                 );


            double mouse_y = ReadCoordinateValue(global_trace, yposition, (CoordinateFormat)YCoordinateFormatSelector,
           ApplyScalars || ApplyMapPreviewScalerOverride,
                ApplyMapPreviewScalerOverride,
               ApplyMapPreviewScalerOverride ? MapPreviewScalerOverride : 1
            );


            // Converts arc seconds to decimal degrees only for coordinate format 0. Example:
            // 180000 becomes 50.
            if (convert_arcseconds && XCoordinateFormatSelector == 0)
                mouse_x /= 3600; // decimal degree

            if (convert_arcseconds && YCoordinateFormatSelector == 0)
                mouse_y /= 3600; // decimal degree

            SampleViewerMouseX = mouse_x;
            SampleViewerMouseY = mouse_y;


            // vertical offsets  

            int trace_at_cursorposition = (int)screen_trace;
            // Offsets are indexed by screen trace and fall back to 0.0 outside their arrays, which
            // is always the case right after a load, when the arrays are emptied.
            SampleViewerDepthOffsetAtCursorPosition = (trace_at_cursorposition >= 0 && trace_at_cursorposition < VerticalDepthOffsetsInM.Length) ?
              VerticalDepthOffsetsInM[trace_at_cursorposition] : 0.0;

            VerticalTimeOffsetAtCursorPosition = (trace_at_cursorposition >= 0 && trace_at_cursorposition < VerticalTimeOffsetsInMS.Length) ?
            VerticalTimeOffsetsInMS[trace_at_cursorposition] : 0.0;


            var vunit0 = SampleViewerSampleIntervalUnit();

            // The interval is brought into meters for depth data or milliseconds for time data
            // before it is multiplied by the sample number.
            var vunit = vunit0.Domain() == SeismicZDomain.DEPTH ? VerticalUnit.METER : VerticalUnit.MILLISECONDS;


            double sampleinterval0 = UnitConversions.ConvertFromTo(SampleIntervalInViewer, vunit0, vunit);
            SampleViewerSampleIntervalUnit();

            if (DomainIsTime())
            {
                // Uses the 1-based sample number, so sample 1 lies one interval in. Outside the
                // trace, the number is 0 and the time is 0. Example: sample 101 at 2 ms gives 202
                // ms.
                SampleTimeAtCursorPosition = SampleViewerMouseSampleInFile * sampleinterval0;

                var vtot = VerticalTimeOffsetAtCursorPosition + SampleTimeAtCursorPosition;

              

                SampleViewerTotalTimeAtCursorPosition = vtot;

                // Adds the time offset, converts milliseconds to seconds for TwtToDepth, flips the
                // sign of its result, and then adds the per-trace depth offset.
                var depthofsample = -TimeDepthConverter.TwtToDepth(
                    UnitConversions.ConvertFromTo( vtot, VerticalUnit.MILLISECONDS, VerticalUnit.SECONDS), SoundVelocity );

                depthofsample += SampleViewerDepthOffsetAtCursorPosition;
                SampleViewerMouseZCalculatedDepth = depthofsample;
            }

            if (DomainIsDepth())
            {
                // In depth data the sample position is made negative (downward) and the depth
                // offset is added. The same value feeds both the total and the calculated-depth
                // readout.
                SampleTimeAtCursorPosition = -SampleViewerMouseSampleInFile * sampleinterval0;

                var vtot = SampleTimeAtCursorPosition + SampleViewerDepthOffsetAtCursorPosition;


                SampleViewerTotalTimeAtCursorPosition = vtot; // misnomer

                SampleViewerMouseZCalculatedDepth=vtot;

            }

            var scaled = ScaledDelayRecTime(global_trace);
            
              

            DelayRecTime = scaled;

            NotifyPropertyChanged(nameof(DelayRecTimeScalarValue));

            if (SpatialRefIsSet)
            {
                // The map cursor is moved only when a spatial reference exists, because the
                // painter needs one to place the point.
                mapOverlayPainter.updateCursorPoint(mouse_x, mouse_y, SpatialRef);
            }


            ElevationScalarMethod();
            // The elevation scalar is read from the trace header only when the method is Byte_Pos;
            // otherwise ElevationScalar keeps its earlier value.
            if (ElevationScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Byte_Pos) { 
            var scaledelev = CalculatedElevationScalar(global_trace);
            ElevationScalar = scaledelev;
            }

            #region compute_depths
            ElevationScalarMethod();

            // Each field below reads the header bytes at its standard byte location and width for
            // the global trace. ScaledDepth then applies the scaling to give the depth readouts.
            int bytepos = Segy.TraceHeaderFields.ElevationOfReceiverGroup.ByteLocation;
            int fieldwidth = (int)Segy.TraceHeaderFields.ElevationOfReceiverGroup.FieldWidth;
            DepthOffSet_ElevationOfReceiverGroup = ScaledDepth(global_trace, bytepos, fieldwidth);


            bytepos = Segy.TraceHeaderFields.SurfaceElevationAtSourceLocation.ByteLocation;
            fieldwidth = (int)Segy.TraceHeaderFields.SurfaceElevationAtSourceLocation.FieldWidth;
            DepthOffSet_SurfaceElevationAtSourceLocation= ScaledDepth(global_trace, bytepos, fieldwidth);


            bytepos = Segy.TraceHeaderFields.SourceDepthBelowSurface.ByteLocation;
            fieldwidth = (int)Segy.TraceHeaderFields.SourceDepthBelowSurface.FieldWidth;
            DepthOffSet_SourceDepthBelowSurface= ScaledDepth(global_trace, bytepos, fieldwidth);


            bytepos = Segy.TraceHeaderFields.SeismicDatumElevationAtReceiverGroup.ByteLocation;
            fieldwidth = (int)Segy.TraceHeaderFields.SeismicDatumElevationAtReceiverGroup.FieldWidth;
            DepthOffSet_SeismicDatumElevationAtReceiverGroup= ScaledDepth(global_trace, bytepos, fieldwidth);


            bytepos = Segy.TraceHeaderFields.SeismicDatumElevationAtSource.ByteLocation;
            fieldwidth = (int)Segy.TraceHeaderFields.SeismicDatumElevationAtSource.FieldWidth;
            DepthOffSet_SeismicDatumElevationAtSource= ScaledDepth(global_trace, bytepos, fieldwidth);


            bytepos = Segy.TraceHeaderFields.WaterColumnHeightAtSourceLocation.ByteLocation;
            fieldwidth = (int)Segy.TraceHeaderFields.WaterColumnHeightAtSourceLocation.FieldWidth;
            DepthOffSet_WaterColumnHeightAtSourceLocation= ScaledDepth(global_trace, bytepos, fieldwidth);


            bytepos = Segy.TraceHeaderFields.WaterColumnHeightAtReceiverGroupLocation.ByteLocation;
            fieldwidth = (int)Segy.TraceHeaderFields.WaterColumnHeightAtReceiverGroupLocation.FieldWidth;
            DepthOffSet_WaterColumnHeightAtReceiverGroupLocation= ScaledDepth(global_trace, bytepos, fieldwidth);

#endregion

        }

        /// <summary>
        /// Formats the cursor z value to four decimals. Time values are shown unchanged, while
        /// depth values are converted from the viewer's interval unit to meters first.
        /// </summary>
        private void UpdateSampleViewerMouseZString()
        {
           
            var unit = SampleViewerSampleIntervalUnit();
            var value = SampleViewerTotalTimeAtCursorPosition;
            

            if (unit.Domain() == SeismicZDomain.TIME)
            {
                double tlabel = value;
                string time = $"{tlabel:F4}"; // 4 decimal places
                SampleViewerMouseZString = time;
            }

            if (unit.Domain() == SeismicZDomain.DEPTH)
            {
                var metervalue = UnitConversions.ConvertFromTo(value, unit, VerticalUnit.METER);
                string distance = $"{metervalue:F4}"; // 4 decimal places
                SampleViewerMouseZString = distance;
            }

        }

        public double SampleViewerMouseX
        {
            get => sample_viewer_mouse_x;
            set => SetProperty(ref sample_viewer_mouse_x, value, () => SampleViewerMouseX);
        }

        public double SampleViewerMouseY
        {
            get => sample_viewer_mouse_y;
            set => SetProperty(ref sample_viewer_mouse_y, value, () => SampleViewerMouseY);
        }

       

        /// <summary>
        /// Holds the cursor's vertical position: a time in the time domain and a depth in the depth
        /// domain.
        /// </summary>
        public double SampleViewerTotalTimeAtCursorPosition
        {
            get => sample_viewer_mouse_z; // misnomer
            set => SetProperty(ref sample_viewer_mouse_z, value, () => SampleViewerTotalTimeAtCursorPosition);
        }

        public double VerticalTimeOffsetAtCursorPosition
        {
            get => VerticalTimeOffsetAtCursorPosition_;
            set => SetProperty(ref VerticalTimeOffsetAtCursorPosition_, value, () => VerticalTimeOffsetAtCursorPosition);
        }

        public double SampleTimeAtCursorPosition
        {
            get => SampleTimeAtCursorPosition_;
            set => SetProperty(ref SampleTimeAtCursorPosition_, value, () => SampleTimeAtCursorPosition);
        }

        public double SampleViewerDepthOffsetAtCursorPosition
        {
            get => SampleViewerDepthOffsetAtCursorPosition_;
            set => SetProperty(ref SampleViewerDepthOffsetAtCursorPosition_, value, () => SampleViewerDepthOffsetAtCursorPosition);
        }


        public string SampleViewerMouseZString
        {
            get => sample_viewer_mouse_z_string;
            set => SetProperty(ref sample_viewer_mouse_z_string, value, () => SampleViewerMouseZString);
        }


        public double SampleViewerMouseZCalculatedDepth
        {
            get => sample_viewer_mouse_z_calculated_depth;
            set => SetProperty(ref sample_viewer_mouse_z_calculated_depth, value, () => SampleViewerMouseZCalculatedDepth);
        }

        public double SampleViewerMouseZCalculatedDepth2
        {
            get => sample_viewer_mouse_z_calculated_depth2;
            set => SetProperty(ref sample_viewer_mouse_z_calculated_depth2, value, () => SampleViewerMouseZCalculatedDepth2);
        }

        public long SampleViewerMouseTrace
        {
            get => sample_viewer_mouse_trace;
            set => SetProperty(ref sample_viewer_mouse_trace, value, () => SampleViewerMouseTrace);
        }

        public int SampleViewerMouseSampleInFile
        {
            get => sample_viewer_mouse_in_file;
            set => SetProperty(ref sample_viewer_mouse_in_file, value, () => SampleViewerMouseSampleInFile);
        }

        public float SampleViewerMouseAmplitude
        {
            get => sample_viewer_mouse_amp;
            set => SetProperty(ref sample_viewer_mouse_amp, value, () => SampleViewerMouseAmplitude);
        }

        #endregion

        #region Load samples

        /// <summary>
        /// Clears the vertical offsets, disables browsing and loading, and shows progress. It then
        /// builds a 3D volume (cache, inline count, first inline) or a 2D line on a QueuedTask and
        /// passes the returned image to SetSeismicSamples. A scan of unknown dimension stops early
        /// with a message.
        /// </summary>
        private async void ExecuteLoadSamplesCommand()
        {

            if (ScanDimensionIsUnknown)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(dim_request_string);
                return;
            }

            // The arrays are emptied so that readouts from a previous file cannot be indexed
            // against the new one until the offsets are recomputed.
            VerticalDepthOffsetsInM = new double[0];
            VerticalTimeOffsetsInMS = new double[0];

            ConstantVerticalOffsetInMS = 0.0;
            VariableVerticalOffsetSamples = new int[0];
            BrowseButtonEnabled = false;
            SetSamplesProgressVisibility(true);
            SamplesLoadState = SAMPLES_LOAD_STATE.NOT_LOADED;
            SamplesCanBeLoaded = false; // disable loading while loading

            var filename = SEGYFilename;
            Logger.LogTrace($"Loading samples from {filename}...");

            DateTime dt_start_load = DateTime.Now;

            try
            {
            using (Mat samples_mat = await QueuedTask.Run(() =>
            {

                if (ScanDimensionIs3D)
                {
                    int inline_byte_pos = ScanInfoInlineBytePosition;
                    int crossline_byte_pos = ScanInfoCrosslineBytePosition;

                    seismic_3d_volume = new Seismic3DVolume(segyLoader, inline_byte_pos, crossline_byte_pos );

                    seismic_3d_volume.BuildCache();

                    seismic_data = seismic_3d_volume;


                    NumberOfInlines = seismic_3d_volume.NumberOfInlines();
                    // Inlines are numbered from 1; the navigation commands keep InlineSliderValue
                    // between 1 and NumberOfInlines.
                    InlineSliderValue = 1;

                    return seismic_3d_volume.GetCurrentInline();

                }
                else
                {
                    var seis2dline = new Seismic2DLine(segyLoader);
                    this.seismic_2d_line = seis2dline;
                    this.seismic_data = seis2dline;
                    return seis2dline.GetLine();


                }


            }))
            {
                var duration = DateTime.Now - dt_start_load;
                var total_seconds = duration.TotalSeconds;

                Logger.LogTrace($"Samples loaded in {total_seconds} seconds");

                // The Mat is disposed when the using block ends, so SetSeismicSamples copies it
                // into seismic_image by converting it to float.
                SetSeismicSamples(samples_mat);

                SampleIntervalInViewer = SampleIntervalInFile;
                // Resets the viewer to the file's interval and to unit index 0, which the inline
                // comment identifies as microseconds.
                SampleIntervalUnitIndexInViewer = "0"; // microseconds, the binary header's unit

                if (ScanDimensionIs3D)
                {
                    SamplesLoadState = SAMPLES_LOAD_STATE.D3;
                }
                else
                {
                    SamplesLoadState = SAMPLES_LOAD_STATE.D2;
                }

                // Stays false after a successful load, and CanLoadSamplesCommand also refuses
                // while samples are loaded.
                SamplesCanBeLoaded = false;
                SetSamplesProgressVisibility(false);
                BrowseButtonEnabled = true;

            }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Loading samples from {filename} failed");
                SamplesLoadState = SAMPLES_LOAD_STATE.NOT_LOADED;
                SamplesCanBeLoaded = true;
                SetSamplesProgressVisibility(false);
                BrowseButtonEnabled = true;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Does nothing until samples are loaded. It shows progress around an awaited QueuedTask
        /// and then bumps DataModifiedTimeStamp, which bindings can watch to redraw.
        /// </summary>
        public async void TriggerSamplesViewerUpdate()
        {
            if (!SamplesAreLoaded)
                return;

            SetSamplesProgressVisibility(true);
            await QueuedTask.Run(() =>
            {
            });
            UpdateDataModifiedTimeStamp(); ;
            SetSamplesProgressVisibility(false);
        }

        public void ExecuteRefreshSamplesViewerCommand()
        {
            TriggerSamplesViewerUpdate();
        }

        public bool CanRefreshSamplesViewerCommand()
        {
            return SamplesAreLoaded;
        }

        /// <summary>
        /// Loading is allowed only when a file name is set and nothing is loaded yet.
        /// </summary>
        private bool CanLoadSamplesCommand()
        {
            if (!string.IsNullOrEmpty(SEGYFilename) && !SamplesAreLoaded)
                return true;
            return false;
        }

        #endregion

        #region Import


        /// <summary>
        /// Lets the user pick a feature class from the project and stores its path. The method
        /// returns early when the dialog result check fails.
        /// </summary>
        private void ExecuteBrowseImportTargetFeatureClass()
        {

            var filter = BrowseProjectFilter.GetFilter("esri_browseDialogFilters_featureclasses_all");
            filter.Name = "Feature Class";
            var saveItemDlg = new ArcGIS.Desktop.Catalog.OpenItemDialog
            {
                BrowseFilter = filter,
                Title = "Select target feature class"
            };

            if (!saveItemDlg.ShowDialog() == true)
                return;

            var selectedItem = saveItemDlg.Items.FirstOrDefault();
            SEGYImportTargetFeatureClass = selectedItem.Path;

        }

        private bool CanBrowseImportTargetFeatureClass()
        { return ImportNavigation; }
        /// <summary>
        /// Keeps the previous SpatialRef if the dialog returns none, and recomputes
        /// TraceXYViewingEnabled in either case.
        /// </summary>
        private void ExecuteBrowseSpatialReferenceCommand()
        {
            var dialog = new CoordinateSystemAddin.UI.CoordSysDialog
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            dialog.ShowDialog();

            if (dialog.SpatialReference != null)
            {
                var srs = dialog.SpatialReference;
                SpatialRef = srs;
            }

            bool value = GetTraceXYViewingEnabled();
            TraceXYViewingEnabled = value;
        }

        private bool CanBrowseSpatialReferenceCommand()
        {
            return true;
        }

        public bool SpatialRefIsSet
        {
            get => SpatialRef != null;
        }


        /// <summary>
        /// Each call raises the counter by one, and the DataModifiedTimeStamp setter reports the
        /// change.
        /// </summary>
        public void UpdateDataModifiedTimeStamp()
        {
            DataModifiedTimeStamp++;
        }

        public long DataModifiedTimeStamp
        {
            get => trigger_timestamp;
            set => SetProperty(ref trigger_timestamp, value, () => DataModifiedTimeStamp);
        }

        private void ExecuteGotoFirstSection()
        {
            InlineSliderValue = 1;
        }

        /// <summary>
        /// Only enabled for a loaded 3D volume that is not already on inline 1.
        /// </summary>
        private bool CanGotoFirstSection() { return Samples3DAreLoaded && InlineSliderValue > 1; }

        private void ExecuteGotoLastSection()
        {
            InlineSliderValue = seismic_3d_volume.NumberOfInlines();
        }

        /// <summary>
        /// The upper bound is NumberOfInlines, matching the 1-based slider.
        /// </summary>
        private bool CanGotoLastSection() {

            return Samples3DAreLoaded &&
            InlineSliderValue < seismic_3d_volume.NumberOfInlines();
        
        }


        /// <summary>
        /// Steps forward one inline; CanGotoNextSection keeps the value from passing the last
        /// inline.
        /// </summary>
        private void ExecuteGotoNextSection()
        {
            InlineSliderValue++;
        }

        private bool CanGotoNextSection() {

            return Samples3DAreLoaded &&
           InlineSliderValue < seismic_3d_volume.NumberOfInlines();
        }


        /// <summary>
        /// Steps back one inline; CanGotoPreviousSection keeps the value at 1 or above.
        /// </summary>
        private void ExecuteGotoPreviousSection()
        {
            InlineSliderValue--;
        }

        private bool CanGotoPreviousSection() { return Samples3DAreLoaded && InlineSliderValue > 1; }



        /// <summary>
        /// Lets the user pick a folder that raster images will be written to, and stores its path.
        /// </summary>
        private void ExecuteBrowseImportSamplesTargetFolderCommand()
        {

            var filter = BrowseProjectFilter.GetFilter("esri_browseDialogFilters_folders");
            filter.Name = "Folder";

            var saveItemDlg = new ArcGIS.Desktop.Catalog.OpenItemDialog
            {
                BrowseFilter = filter,
                Title = "Select Folder"
            };

            if (!saveItemDlg.ShowDialog() == true)
                return;

            var selectedItem = saveItemDlg.Items.FirstOrDefault();

            SEGYImportTargetFolder = selectedItem.Path;

        }

        private bool CanBrowseImportSamplesTargetFolderCommand()
        { return ImportSamples; }


        /// <summary>
        /// Joins the folder with the SEG-Y base name and adds the format's extension. Example:
        /// line1.sgy, folder out and TIFF give out\line1.tif on Windows. A format other than TIFF,
        /// PNG or JPEG gets no extension.
        /// </summary>
        private static string SEGYFilenameToRasterFilename(string segyfilename,
            string destination_folder, RasterFormat format)
        {
            string imagefilename = Path.GetFileNameWithoutExtension(segyfilename);


            string rasterfilename = Path.Join(destination_folder, imagefilename);

            if (format == RasterFormat.TIFF)
                rasterfilename += ".tif";

            if (format == RasterFormat.PNG)
                rasterfilename += ".png";

            if (format == RasterFormat.JPEG)
                rasterfilename += ".jpg";

            return rasterfilename;
        }

        /// <summary>
        /// Scalars below -1 divide and scalars above 1 multiply; values from -1 to 1, including 0,
        /// leave the value unchanged. Examples: 1234 with -100 gives 12.34, with 10 gives 12340,
        /// and with 0 gives 1234.
        /// </summary>
        public static double ApplyScalar(double value, double scalar)
        {
            if (scalar < (-1))
                value /= (-scalar);
            else if (scalar > 1)
                value *= scalar;

            return value;
        }

        /// <summary>
        /// Reads the 2-byte header value at byte position 29 for every trace in the file, giving
        /// one entry per trace.
        /// </summary>
        private static int[] GetTraceSortingCodes(ISeismicDataAccessor segy_loader)
        {


            var sorting_code_byte_pos = 29;
            var width = 2;
            var sorting_codes = GetAllTraceHeaderValuesInFile(segy_loader, sorting_code_byte_pos, width);

            return sorting_codes;

        }

        /// <summary>
        /// Builds a Mat from every sample in the loader and writes it to disk. Cv2.ImWrite picks
        /// the encoder from the file extension. The Mat is returned, so the caller must dispose of
        /// it.
        /// </summary>
        private static Mat WriteSEGYAsRaster(
            ISeismicDataAccessor loader,
            String segy_filepath,
            String targetfolder,
            RasterFormat format)
        {



            var rasterfilename = SEGYFilenameToRasterFilename(segy_filepath, targetfolder, format);

            var mat = OpenCVUtils.MatFromSEGYSamples(loader);



            Cv2.ImWrite(rasterfilename, mat);

            return mat;
        }


        /// <summary>
        /// Writes an image the caller already has to the raster name derived from the SEG-Y path.
        /// The caller keeps ownership of img.
        /// </summary>
        private static void WriteSEGYAsRaster(
            Mat img,
            String segy_filepath,
            String targetfolder,
            RasterFormat format)

        {



            var rasterfilename = SEGYFilenameToRasterFilename(segy_filepath, targetfolder, format);

            Cv2.ImWrite(rasterfilename, img);
        }
        #endregion
    }

}
