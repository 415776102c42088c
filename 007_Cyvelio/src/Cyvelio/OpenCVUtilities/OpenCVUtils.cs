/*
 * Turns seismic traces read through an ISeismicDataAccessor into single-channel float Mats with
 * one column per trace and one row per sample, and provides the image helpers used on them. The
 * chunked loader splits the trace count with SplitToSegmentsOfSize and joins the column blocks
 * side by side. Other helpers clamp values to a range, often one derived from mean and standard
 * deviation. They also stretch to 0..255 for display, build linear value mappings and histograms,
 * and shift columns down by per-column offsets. PrepareImageFile chains clamping, scaling and a
 * lookup table to get an image ready for writing.
 */
using OpenCvSharp;
using SegyInterop;
using Cyvelio.SeismicDataAccessor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyvelio.OpenCVUtilities;

public class OpenCVUtils
{
    /// <summary>
    /// Copies every trace into one row-major buffer so that trace i fills row i, then transposes.
    /// The result is sampleCount rows by traceCount columns.
    /// </summary>
    public static Mat MatFromSEGYSamples(ISeismicDataAccessor loader)
    {
        var traceCount = loader.GetTraceCount();
        var sampleCount = loader.GetNumberOfSamplesPerTrace();
        var samples = new float[traceCount * sampleCount];
        var mat = new Mat(Convert.ToInt32(traceCount), sampleCount, MatType.CV_32FC1);
        var traces = loader.GetTraces(0, traceCount);
        for (int i = 0; i < traceCount; i++)
        {
            Array.Copy(traces[i].samples, 0, samples, i * sampleCount, sampleCount);
        }
        mat.SetArray(samples);
        // Transposing puts the samples down each column, the layout that HConcat in the chunked
        // loader and the padding helpers rely on.
        mat = (Mat)mat.T();
        return mat;
    }

    /// <summary>
    /// Builds the same samples-by-traces Mat as the single-read version, but reads at most about
    /// 2000 traces at a time. With 4500 traces the splits are [2000, 2500], so it reads 0..2000,
    /// then 2000..4500, and appends the second block to the right.
    /// </summary>
    public static Mat MatFromSEGYSamplesChunked(ISeismicDataAccessor loader)
    {
        var traceCount = loader.GetTraceCount();
        var sampleCount = loader.GetNumberOfSamplesPerTrace();
        var splits = SplitToSegmentsOfSize(traceCount, 2000);
        long start = 0;
        Mat final = new Mat();
        foreach (var split in splits)
        {
            long end = start + split;
            // start is still 0 only on the first pass, whose block becomes the base that later
            // blocks are concatenated onto.
            if (start == 0)
            {
                final = MatFromSEGYSamples(loader, start, end);
                start += split;
                continue;
            }
            using var x = MatFromSEGYSamples(loader, start, end);
            Cv2.HConcat(final, x, final);
            start += split;
        }
        return final;
    }

    /// <summary>
    /// Reads traces start..end (end exclusive), giving end - start columns; traces[i] is indexed
    /// relative to start.
    /// </summary>
    public static Mat MatFromSEGYSamples(ISeismicDataAccessor loader, long start, long end)
    {
        var traceCount = (end - start);
        var sampleCount = loader.GetNumberOfSamplesPerTrace();
        var samples = new float[traceCount * sampleCount];
        var mat = new Mat(Convert.ToInt32(traceCount), sampleCount, MatType.CV_32FC1);
        var traces = loader.GetTraces(start, end);
        for (int i = 0; i < traceCount; i++)
            Array.Copy(traces[i].samples, 0, samples, i * sampleCount, sampleCount);
        mat.SetArray(samples);
        mat = (Mat)mat.T();
        return mat;
    }

    /// <summary>
    /// Same splitting as SplitToSegmentsOfSize, narrowed to int widths.
    /// </summary>
    public static List<int> SplitToTileWidths(int total, int hint)
    {
        var list = SplitToSegmentsOfSize(total, hint);
        return list.Select(l => { return (int)l; }).ToList();
    }

    /// <summary>
    /// Splits total into count tiles of floor(total / count), with the remainder added to the last
    /// one. For example 10 into 3 gives [3, 3, 4]. Asking for more tiles than total gives total
    /// tiles of size 1. The remainder is taken by count, so both values must be positive.
    /// </summary>
    public static List<long> SplitToTileCount(long total, long count)
    {
        if (count > total)
            return SplitToTileCount(total, total);

        // make an array 
        long[] tiles = new long[count];
        // split it evenly count
        long mod = total % count;
        long tileSize = (total - mod) / count;
        Array.Fill(tiles, tileSize);
        tiles[tiles.Length - 1] = tileSize + mod;
        return tiles.ToList();
    }

    /// <summary>
    /// Splits total into segments of seg_size and adds the remainder to the last one. For example
    /// 4500 by 2000 gives [2000, 2500], and 4000 gives [2000, 2000]. Apart from a total no larger
    /// than seg_size, which returns as a single segment, each segment is at least seg_size and the
    /// last is below 2 * seg_size.
    /// </summary>
    public static List<long> SplitToSegmentsOfSize(long total, long seg_size)
    {
        if (total <= seg_size)
            return new List<long>() { total };
        var remainder = total % seg_size;
        var first_chunk = remainder + seg_size;
        var rest = (total - remainder);
        var tileCount = rest / seg_size;

        // put them into an array
        var tiles = new long[tileCount];
        Array.Fill(tiles, seg_size);
        tiles[tileCount - 1] = first_chunk;
        return tiles.ToList();
    }

    public OpenCVUtils()
    {

    }

    public static Mat Clamp(Mat mat, double lower, double upper)
    {
        Mat clamped = mat.Clone();
        ClampImageInPlace(clamped, lower, upper);
        return clamped;
    }

    /// <summary>
    /// Both masks are taken before either SetTo, so each value is tested against its original
    /// value. If lower exceeds upper, values caught by both masks end up as upper.
    /// </summary>
    public static void ClampImageInPlace(Mat mat, double lower, double upper)
    {
        var v = MinMax(mat);
        var min = v[0];
        var max = v[1];
        using var mask_small = (Mat)mat.LessThanOrEqual(lower);
        using var mask_big = (Mat)mat.GreaterThanOrEqual(upper);
        mat.SetTo(new Scalar(lower), mask_small);
        mat.SetTo(new Scalar(upper), mask_big);
    }

    public static double[] MinMax(Mat img2d)
    {
        Cv2.MinMaxLoc(img2d, out double min, out double max);
        return new double[] { min, max };
    }

    /// <summary>
    /// Meant for a single-channel image; returns the mean and the standard deviation.
    /// </summary>
    public static double[] MeanStdDev(Mat single_channel_img)
    {
        Cv2.MeanStdDev(single_channel_img, out Scalar mean, out Scalar std, null);
        return new double[] { mean.ToDouble(), std.ToDouble() };
    }

    /// <summary>
    /// The clamp bounds only cut outliers. Normalize then stretches the clamped image's actual
    /// minimum and maximum to 0 and 255, so an image that never reaches the bounds still spans the
    /// whole byte range before rounding to 8-bit.
    /// </summary>
    public static Mat ClampAndScaleF32To8UC1(Mat mat, double min, double max)
    {
        using var img_clamped = Clamp(mat, min, max);
        using var img_normalized = img_clamped.Normalize(0, 255, NormTypes.MinMax);
        Mat img_scaled = new Mat();
        img_normalized.ConvertTo(img_scaled, MatType.CV_8UC1, 1);
        return img_scaled;
    }
    /// <summary>
    /// Same clamp and stretch, but the result keeps the input depth instead of becoming 8-bit.
    /// </summary>
    public static Mat ClampAndScaleF32ToByteRange(Mat img, float min, float max)
    {
        var clamped = Clamp(img, min, max);
        return clamped.Normalize(0, 255, NormTypes.MinMax);
    }
    public static Mat ScaleToByteRange(Mat img)
    {
        return img.Normalize(0, 255, NormTypes.MinMax);
    }

    /// <summary>
    /// Returns slope and intercept of the line through (x0, y0) and (x1, y1). For example (0, 0) to
    /// (10, 255) gives alpha 25.5 and beta 0. x0 must differ from x1.
    /// </summary>
    public static double[] AlphaBeta(double x0, double x1, double y0, double y1)
    {
        // slope
        var alpha = (y1 - y0) / (x1 - x0);
        // shift
        var beta = y0 + ((0 - x0) * alpha);
        return new double[] { alpha, beta };
    }

    public delegate double LinearMapping(double input);
    public delegate float LinearMappingF(float input);

    /// <summary>
    /// Returns a function for the line that maps domainMin to rangeMin and domainMax to rangeMax.
    /// For example -1..1 onto 0..255 gives slope 127.5 and intercept 127.5, so 0 maps to 127.5.
    /// Inputs outside the domain are extrapolated.
    /// </summary>
    public static LinearMapping CreateLinearMapping(double domainMin, double domainMax, double rangeMin, double rangeMax)
    {
        // Calculate the slope (m) and intercept (b)
        double slope = (rangeMax - rangeMin) / (domainMax - domainMin);
        double intercept = rangeMin - slope * domainMin;

        // Create and return the lambda expression
        return input => slope * input + intercept;
    }

    /// <summary>
    /// Like CreateLinearMapping, but inputs below domainMin return rangeMin and inputs above
    /// domainMax return rangeMax.
    /// </summary>
    public static LinearMapping CreateLinearMappingClamped(double domainMin, double domainMax, double rangeMin, double rangeMax)
    {
        // Calculate the slope (m) and intercept (b)
        double slope = (rangeMax - rangeMin) / (domainMax - domainMin);
        double intercept = rangeMin - slope * domainMin;

        // Create and return the lambda expression
        return input => (input < domainMin) ? rangeMin : (input > domainMax) ? rangeMax : slope * input + intercept;
    }

    /// <summary>
    /// Single-precision version of CreateLinearMappingClamped.
    /// </summary>
    public static LinearMappingF CreateLinearMappingClampedF(float domainMin, float domainMax, float rangeMin, float rangeMax)
    {
        float slope = (rangeMax - rangeMin) / (domainMax - domainMin);
        float intercept = rangeMin - slope * domainMin;
        return input => (input < domainMin) ? rangeMin : (input > domainMax) ? rangeMax : slope * input + intercept;
    }

    /// <summary>
    /// Zero-filled output of the same size. For each row, the part from column old_left_padding to
    /// the end is moved so it starts at new_left_padding[row], or at new_left_padding[0] for all
    /// rows when the list has one entry. Each new offset plus the moved width must fit inside the
    /// row, so offsets may not exceed old_left_padding.
    /// </summary>
    public static Mat ShiftRows(Mat mat, int old_left_padding, List<int> new_left_padding)
    {
        // Determine the number of row.
        int left_pad_width = mat.Width;
        int num_rows = mat.Height;

        // Create a new Mat to hold the shifted data.
        var shifted_mat = new Mat(mat.Size(), mat.Type(), new Scalar(0));

        // Copy each row to its new position in shifted_mat.
        var temp_width = left_pad_width - old_left_padding;
        for (var row = 0; row < num_rows; row++)
        {
            using (var srcRow = new Mat(mat, new Rect(old_left_padding, row, temp_width, 1)))
            {
                var new_left_trace_index = new_left_padding[0];
                if (new_left_padding.Count > 1)
                    new_left_trace_index = new_left_padding[row];
                using (var dstRow = new Mat(shifted_mat, new Rect(new_left_trace_index, row, temp_width, 1)))
                {
                    srcRow.CopyTo(dstRow);
                }
            }
        }
        return shifted_mat;
    }

    /// <summary>
    /// Returns a 3-channel image padding rows taller, filled with scalar. Column j of the input is
    /// copied in starting at row shifts[j]. For example 100 rows, padding 20 and shift 5 fill rows
    /// 5..104 and leave the rest as scalar. Each shift must lie in 0..padding, and shifts needs an
    /// entry per column.
    /// </summary>
    public static Mat PadTopBottom2(Mat mat, int padding, int[] shifts, Scalar scalar)
    {
        var ncols = mat.Cols;
        var nrows = mat.Rows;
        var rotated = mat;
        if (rotated.Channels() == 1)
        {
            // Convert to RGB, into a new image so the caller's is left as it is
            rotated = new Mat();
            Cv2.CvtColor(mat, rotated, ColorConversionCodes.GRAY2RGB, 0);
        }
        var height = rotated.Height;
        var width = rotated.Width;
        // Create a new Mat for the output, taller than the input by the padding.
        Mat output = new Mat(mat.Rows + padding, mat.Cols, rotated.Type(), scalar);

        for (int row = 0; row < ncols; row++) // Loop through each column of the original image
        {
            using (var rowMat = rotated.Col(row))
            {
                var shift = shifts[row];
                using (var outputRegion = new Mat(output, new Rect(row, shift, 1, nrows)))
                {
                    rowMat.CopyTo(outputRegion);
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Works on transposed copies so each trace is a row. The left border of padding columns
    /// becomes the extra height after transposing back. Above a trace stays topcolor, and below it
    /// the line fills the rest with bottomcolor. The result is (rows + padding) by cols, with
    /// shifts needing one entry per input column and values in 0..padding.
    /// </summary>
    public static Mat PadTopBottom(Mat mat, int padding, int[] shifts, Scalar topcolor, Scalar bottomcolor)
    {
        var ncols = mat.Cols;
        var nrows = mat.Rows;
        var rotated = mat;
        if (rotated.Channels() == 1)
        {
            // Convert to RGB, into a new image so the caller's is left as it is
            rotated = new Mat();
            Cv2.CvtColor(mat, rotated, ColorConversionCodes.GRAY2RGB, 0);
        }
        var height = rotated.Height;
        var width = rotated.Width;
        // Create a new Mat for the output with the same size as the rotated image.
        Mat output = new Mat(mat.Rows, mat.Cols, rotated.Type(), topcolor);
        output = (Mat)output.T();
        rotated = (Mat)rotated.T();
        Cv2.CopyMakeBorder(output, output, 0, 0, padding, 0, BorderTypes.Constant, topcolor);
        for (int row = 0; row < output.Rows; row++) // Loop through each row of the original image
        {
            using (var rowMat = rotated.Row(row))
            {
                var n = rowMat.Rows;
                var m = rowMat.Cols;
                var shift = shifts[row];

                using (var outputRegion = new Mat(output, new Rect(shift, row, nrows, 1)))
                {
                    rowMat.CopyTo(outputRegion);
                    // The line runs from the first column after the copied trace to the last
                    // column, painting the part below the trace after transposing.
                    output.Line(shift + nrows, row, output.Cols - 1, row, bottomcolor, 1, LineTypes.Link8);
                }
            }
        }
        output = (Mat)output.T();
        return output;
    }

    /// <summary>
    /// The input must be single-channel for the GRAY2RGB step; the result has pad rows of scalar
    /// added on top.
    /// </summary>
    public static Mat PadTop(Mat mat, int pad, Scalar scalar)
    {
        var padded = new Mat();
        // Convert to RGB
        var rgb = new Mat();
        Cv2.CvtColor(mat, rgb, ColorConversionCodes.GRAY2RGB, 0);

        // Pad the image on top
        Cv2.CopyMakeBorder(rgb, padded, pad, 0, 0, 0, BorderTypes.Constant, scalar);
        return padded;
    }

    /// <summary>
    /// Draws on row i a line over the first vshifts[i] columns, then transposes. In the result,
    /// column i is marked in its top vshifts[i] rows. The result has rows rows and one column per
    /// shift.
    /// </summary>
    public static Mat CreateMask(int rows, List<int> vshifts)
    {
        var max_shift = vshifts.Max();
        var mask = Mat.FromPixelData(vshifts.Count, rows, MatType.CV_8UC1, IntPtr.Zero, 0);
        for (int i = 0; i < vshifts.Count; i++)
        {
            mask.Line(0, i, vshifts[i] - 1, i, Scalar.Blue, 1, LineTypes.Link8);
        }
        mask = (Mat)mask.T();
        return mask;
    }

    /// <summary>
    /// Moves each column down by its own shift with zeros above and below. The whole image is
    /// padded on top by the largest shift, and after transposing that padding is the left padding
    /// ShiftRows moves from. For example shifts [0, 3] move column 0 back to the top with 3 zeros
    /// below it, and leave column 1 with 3 zeros above. A single-entry list shifts every column
    /// alike.
    /// </summary>
    public static Mat PadTop(Mat mat, List<int> shifts)
    {
        var max_shift = shifts.Max();
        // Pad the top of the Mat by the largest shift
        Mat padded = new Mat();
        Cv2.CopyMakeBorder(mat, padded, max_shift, 0, 0, 0, BorderTypes.Constant, Scalar.All(0));
        padded = (Mat)padded.T();
        padded = ShiftRows(padded, max_shift, shifts);
        padded = (Mat)padded.T();
        return padded;
    }

    private static double ZScoreToRange(Mat img, double zScore)
    {
        var meanStdDev = Cyvelio.OpenCVUtilities.OpenCVUtils.MeanStdDev(img);
        var mean = meanStdDev[0];
        var std = meanStdDev[1];
        return mean + (zScore * std);
    }

    /// <summary>
    /// Turns two z-scores into values: mean + z * std. For example mean 0, std 2 and z-scores -3
    /// and 3 give [-6, 6].
    /// </summary>
    public static double[] ZScoreToRange(Mat img, double zScore1, double zScore2)
    {
        var meanStdDev = Cyvelio.OpenCVUtilities.OpenCVUtils.MeanStdDev(img);
        var mean = meanStdDev[0];
        var std = meanStdDev[1];
        var x = mean + (zScore1 * std);
        var y = mean + (zScore2 * std);
        return new double[] { x, y };
    }

    public static Mat CalculateHistogram(Mat data, double datamin, double datamax)
    {
        return CalculateHistogram([data], datamin, datamax);
    }

    /// <summary>
    /// The accumulate flag is false only for the first tile, which resets hist; later tiles add to
    /// it. The result is a 256-row float histogram of channel 0. An empty array returns an empty
    /// Mat.
    /// </summary>
    public static Mat CalculateHistogram(Mat[] data, double datamin, double datamax)
    {
        var histSize = 256;
        Mat hist = new Mat();
        // Every tile is counted into the same 256 bins over datamin..datamax. The upper bound is
        // exclusive, so it is set just above datamax to count the samples equal to it.
        var values = new[] { new Rangef((float)datamin, MathF.BitIncrement((float)datamax)) };
        for (int i = 0; i < data.Length; i++)
        {
            Cv2.CalcHist([data[i]], [0], null, hist, 1, [histSize], values, true, i > 0);
        }
        return hist;
    }

    /// <summary>
    /// Bars are scaled so the tallest bin reaches the full height, and all are zero height when the
    /// histogram is empty of counts. binWidth is integer division, so width 512 gives 2 pixels per
    /// bin. Any width beyond a multiple of 256 stays white on the right.
    /// </summary>
    public static Mat RenderHistogram(Mat[] data, double datamin, double datamax, int width, int height)
    {
        var hist_img = new Mat(new Size(width, height), MatType.CV_8UC3, Scalar.All(255));

        var histSize = 256;
        double max = 0f;
        using Mat hist = CalculateHistogram(data, datamin, datamax);
        Cv2.MinMaxLoc(hist, out _, out max);
        var color = Scalar.All(100);
        using var normalized = (Mat)(hist * ((max != 0) ? height / max : 0));
        // the width of each bin
        var binWidth = (int)((double)width / (double)histSize);
        for (int i = 0; i < histSize; i++)
        {
            hist_img.Rectangle(
                new Point(i * binWidth, hist_img.Rows - (int)normalized.Get<float>(i)),
                new Point((i + 1) * binWidth, hist_img.Rows),
                color, -1);
        }
        return hist_img;
    }

    /// <summary>
    /// Gives each histogram row an equal slice of min..max. For example min 0, max 256 and 256 rows
    /// give delta 1, so bin 10 covers 10 to 11 with that row's count.
    /// </summary>
    public static List<HistogramBin> CreateEsriHistogram(Mat hist, double min, double max)
    {
        var nbins = hist.Rows;
        var bins = new List<HistogramBin>();
        var delta = (max - min) / nbins;
        for (int i = 0; i < nbins; i++)
        {
            int bin = i;
            float count = hist.Get<float>(bin);
            double lower = min + (i * delta);
            double upper = lower + delta;
            var hb = new HistogramBin { bin = bin, count = count, lower = lower, upper = upper };
            bins.Add(hb);
        }
        return bins;
    }

    public static float Clamp(float value, float min, float max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }
    /// <summary>
    /// Values below min become clampvalue instead of min, while values above max still become max.
    /// </summary>
    public static float Clamp(float value, float min, float max, float clampvalue)
    {
        if (value < min)
            return clampvalue;
        if (value > max)
            return max;
        return value;
    }

    /// <summary>
    /// Both Mats need the same size and type for Absdiff. Sum returns four channel totals, with
    /// unused channels zero, so checking all four covers one to four channels.
    /// </summary>
    public static bool AreEqual(Mat l, Mat r)
    {
        // subtract the images; the absolute difference neither saturates at zero nor cancels
        using var diff = new Mat();
        Cv2.Absdiff(l, r, diff);
        // sum up the values of every channel, if we get zero back then the images were the same
        var diffscssum = diff.Sum();
        return diffscssum[0] == 0 && diffscssum[1] == 0 && diffscssum[2] == 0 && diffscssum[3] == 0;
    }

    /// <summary>
    /// Works on a copy, so img is left as it is. With scale set, the copy is clamped to the values
    /// at the two z-scores, taken from img's own mean and standard deviation. The filename only
    /// decides the output form: any extension containing "tif" returns the clamped data unchanged.
    /// Anything else is stretched to 0..255, made 3-channel 8-bit and mapped through lut.
    /// </summary>
    public static Mat PrepareImageFile(Mat img, string filename, bool scale, double zScoreLower, double zScoreUpper, Mat lut)
    {
        Mat returned = new Mat();
        img.CopyTo(returned);

        if (scale)
        {
            var clampRange = OpenCVUtils.ZScoreToRange(img, zScoreLower, zScoreUpper);
            ClampImageInPlace(returned, (float)clampRange[0], (float)clampRange[1]);
        }
        // if we have a *.tif file but a colormapping, let the tiff writer
        // handle writing just 1 channel
        if (Path.GetExtension(filename).Contains("tif"))
        {
            return returned;
        }
        // scale image to the byte range and apply the lookup table
        using (Mat mat8u = OpenCVUtils.ScaleToByteRange(returned))
        using (Mat mat3u = new Mat())
        using (Mat output = new Mat())
        {
            Cv2.CvtColor(mat8u, mat3u, ColorConversionCodes.GRAY2BGR);
            mat3u.ConvertTo(output, MatType.CV_8UC3);
            return output.LUT(lut);
        }
    }

}
