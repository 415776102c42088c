/*
 * Resamples a 2D seismic VDS from time to depth or back, using a velocity model evaluated at each
 * trace's coordinates. After unit and trace-count checks, a first pass converts each trace's top
 * and bottom to find the output vertical extent, which sizes a cloned VDS with a new z axis. A
 * second pass builds each trace's output sample positions, converts them back into the input
 * domain and reads the input there by cubic interpolation. Converted top offsets are stored on the
 * output last; failures return false with a message.
 */
using Autofac.Core;
using System;
using System.ComponentModel.Design;


public class DepthConvertUtils
{
    /** Convert a seismic 2D in VDS between time (ms) and depth (m).
     */
    public static (bool, string) depthConvertSeismic2DVDS(ConversionType conversionType, string vdsUrl, string vdsConnectionStr, VelocityModel velocityModel, string vdsOutputUrl, string vdsOutputConnectionStr)
    {
        (vdsUrl, vdsConnectionStr) = Cyvelio.CloudUtils.BuildVdsUrlAndConnectionString(vdsUrl, vdsConnectionStr);

        using CyvelioOpenVDSManaged.OpenVDSWrapper vdsReader = new CyvelioOpenVDSManaged.OpenVDSWrapper(vdsUrl, vdsConnectionStr);
        if (vdsReader.IsInvalid())
        {
            return (false, "Failed to open Vds file: " + vdsUrl);
        }

        String zUnit = vdsReader.GetZUnit();

        // Only the source unit matching the requested direction is refused; a unit other than m or
        // ms passes both checks.
        if (conversionType == ConversionType.TimeToDepth && zUnit == "m")
        {
            return (false, "Cannot convert VDS file. The file is already in depth.");

        }
        if(conversionType == ConversionType.DepthToTime && zUnit == "ms")
        {
            return (false, "Cannot convert VDS file. The file is already in time.");

        }

        //get definition of vertical axis
        double min_z = vdsReader.GetAxisDescriptor(0).min;
        // Axis 0 is the vertical axis; its span z_range is applied below from each trace's own
        // vertical offset.
        double max_z = vdsReader.GetAxisDescriptor(0).max;
        double z_range = max_z - min_z;

        int sampleCount = vdsReader.GetAxisDescriptor(1).count;

        //build buffer for times
        double[] times = new double[2] { min_z, max_z };

        // Check number of traces == number of trace coordinates
        double[] tracePositions = vdsReader.GetTracePositions();
        double[] verticalOffsets = vdsReader.GetVerticalOffsets();
        // Positions hold an x,y pair per trace, so 400 values mean 200 traces; this count must
        // equal the axis 1 count.
        long traceCount = tracePositions.Length / 2;
        if(sampleCount != traceCount)
        {
            return (false, "Invalid 2D seismic file. The number of traces in VDS (" + sampleCount + ") does not match number of coordinates. (" + traceCount + ")");
        }

        //find vertical interval representing vds after conversion
        double resultMin = double.PositiveInfinity;
        double resultMax = double.NegativeInfinity;
        for (int i = 0; i < traceCount; i++)
        {
            double tracePos1 = tracePositions[2 * i];
            double tracePos2 = tracePositions[2 * i + 1];
            double verticalOffset = verticalOffsets[i];
            // Each trace spans from its vertical offset to offset plus z_range, e.g. offset 100
            // and range 2000 give 100 and 2100.
            times[0] = verticalOffset;
            times[1] = verticalOffset + z_range;

            double?[] result = conversionType == ConversionType.TimeToDepth ? velocityModel.timesToDepths(tracePos1, tracePos2, times) : velocityModel.depthsToTimes(tracePos1, tracePos2, times);
            // Only the shallowest converted top and deepest converted bottom are kept; traces the
            // model cannot convert leave both untouched.
            if (result[0].HasValue)
            {
                resultMin = Math.Min(resultMin, result[0].Value);
            }
            if (result[1].HasValue)
            {
                resultMax = Math.Max(resultMax, result[1].Value);
            }
        }

        // Stays infinite when no trace top, or no trace bottom, converted at all.
        if (resultMin == double.PositiveInfinity || resultMax == double.NegativeInfinity) {
            return (false, "Cannot convert VDS file. The VDS file is outside definition area of the velocity model");
        }

        Cyvelio.VDS2DRasterBuffer vdsRb = new Cyvelio.VDS2DRasterBuffer(vdsUrl, vdsConnectionStr);
        string zUnitOut = conversionType == ConversionType.TimeToDepth ? "m" : "ms";
        // The clone takes the overall converted extent, so every trace shares one output axis from
        // resultMin to resultMax.
        CyvelioOpenVDSManaged.OpenVDSWrapper vdsOut = vdsReader.CloneToNewVdsWithNewZaxis(vdsOutputUrl, vdsOutputConnectionStr, (float)resultMin, (float)resultMax, zUnitOut);
        if (vdsOut.IsInvalid())
        {
            return (false, "Was not able to create a new vds file");
        }

        int resultSampleCount = vdsOut.GetAxisDescriptor(0).count;
        var voxelCount = vdsOut.GetAxisDescriptor(1).count;

        //needs to be new
        double[] convertedVerticalOffsets = new double[traceCount];

        // Sample spacing of the input, e.g. 2000 ms over 1001 samples gives 2 per sample;
        // resultZMetersRange does the same for the converted span of the output.
        double resultZRange = (max_z - min_z) / (vdsReader.GetAxisDescriptor(0).count - 1);
        double resultZMetersRange = (resultMax - resultMin) / (resultSampleCount - 1);

        // dblocksize starts at traceCount, so on the first trace the checks below set it to
        // traceCount and all columns go into one block, written after the last trace.
        int dblocksize = (int)traceCount;
        int u = 0;
        int v = 0;
        float[,] floatData = new float[resultSampleCount, dblocksize];

        for (int i = 0; i < traceCount; i ++)
        {
            if (u == 0)
            {
                if (i + (2 * dblocksize) > traceCount)
                {
                    int remainingTraces = (int)(traceCount - (i + dblocksize));
                    //if remaining traces are too small, add them to this block
                    if (remainingTraces > 0 && remainingTraces < 257)
                    {
                        dblocksize += remainingTraces;
                    }
                }

                if (i + dblocksize >= traceCount)
                {
                    dblocksize = (int)(traceCount - i);
                    floatData = new float[resultSampleCount, dblocksize];
                }
            }
            double[] depths = new double[resultSampleCount];
            double tracePos1 = tracePositions[2 * i];
            double tracePos2 = tracePositions[2 * i + 1];

            // Only the trace top is converted here; its converted value becomes the first output
            // sample position and the trace's new vertical offset.
            double[] originalTimes = new double[] { verticalOffsets[i] };
            // The trace top is converted in the same direction as the conversion.
            double?[] concreteDepths = conversionType == ConversionType.TimeToDepth ? velocityModel.timesToDepths(tracePos1, tracePos2, originalTimes) : velocityModel.depthsToTimes(tracePos1, tracePos2, originalTimes);
            if (concreteDepths[0].HasValue)
            {
                convertedVerticalOffsets[i] = concreteDepths[0].Value;
            } else
            {
                // Without a converted top, the trace is written as a zero column with offset 0,
                // and v still advances so later traces keep their column index.
                convertedVerticalOffsets[i] = 0;
                for (int j = 0; j < resultSampleCount; j++)
                {
                    floatData[j, v] = 0f;
                }
                v++;
                if (v == dblocksize)
                {
                    vdsOut.write2DDataValues(0, u, 0, floatData);
                    u += dblocksize;
                    v = 0;
                }
                continue;
            }

            for (int j = 0; j < resultSampleCount; j++)
            {
                // Output positions start at the converted top and step by the output spacing, e.g.
                // top 300 and spacing 4 give 300, 304, 308.
                depths[j] = concreteDepths[0].Value + resultZMetersRange * j;

            }

            // The reverse conversion maps each output position back into the input domain so the
            // input can be sampled there.
            double?[] convertedTimes = conversionType == ConversionType.TimeToDepth ? velocityModel.depthsToTimes(tracePos1, tracePos2, depths) : velocityModel.timesToDepths(tracePos1, tracePos2, depths);
            //iterate over recalculated array
            for (int j = 0; j < resultSampleCount; j++)
            {
                double? convertedTime = convertedTimes[j];
                double value = 0.0;
                if (convertedTime.HasValue)
                {
                    //it is trace column offset in rasterbuffer
                    double index0 = (convertedTime.Value - verticalOffsets[i]) / resultZRange;
                    double? interpolatedColumnValue = vdsRb.getCubicInterpolatedColumn(i, index0);
                    if (interpolatedColumnValue.HasValue)
                    {
                        value = interpolatedColumnValue.Value;
                    }
                }
                // Samples with no conversion or no interpolated value are written as 0.
                floatData[j, v] = (float)value;
            }

            v++;
            if (v == dblocksize)
            {
                vdsOut.write2DDataValues(0, u, 0, floatData);
                u += dblocksize;
                v = 0;
            }

        }

        // Offsets are set after all data is written; traces that failed conversion keep 0.
        vdsOut.SetVerticalOffsets(convertedVerticalOffsets);

        // The output is disposed explicitly; the reader is released by its using declaration when
        // the method exits.
        vdsOut.Dispose();

        return (true, "");
    }
}
