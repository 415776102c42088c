/*
 * Converts a SEG-Y seismic file into a ZGY volume. CreateZgyWriterArgs opens the input once to
 * build the trace index and cube extents, stores both in fields, and turns them into writer
 * settings. Run then opens the input again, reads the cube brick by brick through SegyBulkReader,
 * and writes each brick at its position before finalizing the output. Run calls
 * CreateZgyWriterArgs before it creates the bulk reader, because the index and extents exist only
 * after that call. BrickSize sets both the brick layout given to the writer and the stride of the
 * copy loop.
 */
using Cyvelio.SegySDK;
using Cyvelio.SegySDK.FileIO;
using Cyvelio.SegySDK.SegyIO;
using static Cyvelio.SegySDK.SegyIO.SeismicIndex;
using Cyvelio.VolumeReader;
using System;
using System.Collections.Generic;
using System.Linq;
using OpenZGY;

namespace Cyvelio
{
    public class SegyToZgy
    {
        private string _inputSegyFile;
        private string _outputZgyFile;
        private VerticalDomain _domain;

        /// <summary>
        /// Both fields stay unset until CreateZgyWriterArgs fills them; Run and LoadChunk read them
        /// afterwards.
        /// </summary>
        private List<IndexBuilderData> _seismicIndex;
        private SeismicCubeExtents _cubeExtents;

        /// <summary>
        /// Only stores the paths and domain; no file is opened until Run or CreateZgyWriterArgs is
        /// called.
        /// </summary>
        public SegyToZgy(string input, string output, VerticalDomain domain)
        {
            _inputSegyFile = input;
            _outputZgyFile = output;
            _domain = domain;
            BrickSize = new long[] { 32, 32, 256 };
        }

        public void Run()
        {
            using var fileReader = new FileReader(_inputSegyFile);

            // Must run before the SegyBulkReader is built, since it sets _seismicIndex and
            // _cubeExtents, which the reader receives.
            ZgyWriterArgs zgyargs = CreateZgyWriterArgs();

            var reader = new SegyBulkReader(fileReader, _cubeExtents, _seismicIndex);

            using ZgyWriter writer = ZgyWriter.Open(zgyargs);
            
            // Walks the cube in brick-sized strides along inline index, crossline index and
            // sample; i, j and k are zero-based positions in the cube, not line numbers.
            for (int i = 0; i < _cubeExtents.IExtent.Count; i += (int)BrickSize[0])
                for (int j = 0; j < _cubeExtents.JExtent.Count; j += (int)BrickSize[1])
                    for (int k = 0; k < _cubeExtents.SampleExtent.Count; k += (int)BrickSize[2])
                    {
                        // Edge bricks are clamped to what remains: with 70 inlines and a brick of
                        // 32, i takes 0, 32 and 64, and size0 is 32, 32 and 6.
                        var size0 = Math.Min(BrickSize[0], _cubeExtents.IExtent.Count - i);
                        var size1 = Math.Min(BrickSize[1], _cubeExtents.JExtent.Count - j);
                        var size2 = Math.Min(BrickSize[2], _cubeExtents.SampleExtent.Count - k);

                        var data = reader.Read(i, j, k, (int)size0, (int)size1, (int)size2);

                        var startPos = new long[] { i, j, k };
                        var blockSize = new long[] { size0, size1, size2 };
                        writer.Write(startPos, blockSize, data);
                    }
            
            // Called once, after every brick has been written, requesting average decimation with
            // ProduceAll.
            writer.finalize(new DecimationType[] { DecimationType.DecimateAverage }, null, FinalizeAction.ProduceAll, true);
            writer.Close();
        }

        /// <summary>
        /// Legacy For old implementation of reading in SEGY traces. 
        /// This implementation does the same thing but should be decently
        /// easier to replace in the future if need be
        /// </summary>
        private void LoadChunk(FileReader reader, int i0, int j0, int k0, float[] output)
        {
            // Each sample is read as a 4-byte value, so offsets advance 4 bytes per sample.
            int sampleBytes = 4;

            // Clamped the same way as in Run, so a chunk at the cube's far edges is smaller than
            // BrickSize.
            var size0 = Math.Min(BrickSize[0], _cubeExtents.IExtent.Count - i0);
            var size1 = Math.Min(BrickSize[1], _cubeExtents.JExtent.Count - j0);
            var size2 = Math.Min(BrickSize[2], _cubeExtents.SampleExtent.Count - k0);

            long i1 = i0 + size0;
            long j1 = j0 + size1;

            // output is filled with k varying fastest, then j, then i, so it must hold at least
            // size0 * size1 * size2 floats.
            long index = 0;
            for (int i = i0; i < i1; i++)
            {
                for (int j = j0; j < j1; j++)
                {
                    // Turns a zero-based cube position into a line number: with First 100, Step 2
                    // and i = 3 the inline is 106; the crossline is found the same way.
                    int lineNo = _cubeExtents.IExtent.First + i * _cubeExtents.IExtent.Step;
                    int crlNo = _cubeExtents.JExtent.First + j * _cubeExtents.JExtent.Step;

                    // Scans the whole index for each trace; First throws InvalidOperationException
                    // when no trace has this inline and crossline pair.
                    var offset = _seismicIndex.Where(idx => idx.InlineNo == lineNo && idx.CrosslineNo == crlNo).First().Offset;

                    // Skips the trace header and the k0 samples before the chunk: with k0 = 256
                    // the read starts 1024 bytes past the header.
                    offset += Segy.TraceHeaderSize + k0 * sampleBytes;

                    for (var k = 0; k < size2; k++)
                    {
                        var bytes = reader.Load(offset, (ushort)sampleBytes);

                        // The four bytes are reversed before BitConverter.ToSingle, so the file's
                        // byte order is taken as the opposite of the order BitConverter uses on
                        // this machine.
                        Array.Reverse(bytes);
                        float floatval = BitConverter.ToSingle(bytes, 0);
                        output[index] = floatval;

                        offset += sampleBytes;
                        index += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Has side effects: it builds the seismic index and cube extents from the input file and
        /// stores them in the fields that Run relies on.
        /// </summary>
        public ZgyWriterArgs CreateZgyWriterArgs()
        {
            using var fileReader = new FileReader(_inputSegyFile);
            _seismicIndex = SeismicIndex.GenerateIndexFromSegyFile(fileReader);
            var vertExents = SeismicIndex.GetVerticalExtent(fileReader);
            _cubeExtents = SeismicCubeExtents.GenerateFromSeismicIndex(_seismicIndex, vertExents);

            // Corner coordinates come from the traces at the four inline and crossline extremes;
            // each lookup scans the index and throws if that corner trace is absent.
            var x0 = _seismicIndex.Where(idx => idx.InlineNo == _cubeExtents.IExtent.First && idx.CrosslineNo == _cubeExtents.JExtent.First).First().X;
            var y0 = _seismicIndex.Where(idx => idx.InlineNo == _cubeExtents.IExtent.First && idx.CrosslineNo == _cubeExtents.JExtent.First).First().Y;
            var x1 = _seismicIndex.Where(idx => idx.InlineNo == _cubeExtents.IExtent.Last && idx.CrosslineNo == _cubeExtents.JExtent.First).First().X;
            var y1 = _seismicIndex.Where(idx => idx.InlineNo == _cubeExtents.IExtent.Last && idx.CrosslineNo == _cubeExtents.JExtent.First).First().Y;
            var x2 = _seismicIndex.Where(idx => idx.InlineNo == _cubeExtents.IExtent.First && idx.CrosslineNo == _cubeExtents.JExtent.Last).First().X;
            var y2 = _seismicIndex.Where(idx => idx.InlineNo == _cubeExtents.IExtent.First && idx.CrosslineNo == _cubeExtents.JExtent.Last).First().Y;
            var x3 = _seismicIndex.Where(idx => idx.InlineNo == _cubeExtents.IExtent.Last && idx.CrosslineNo == _cubeExtents.JExtent.Last).First().X;
            var y3 = _seismicIndex.Where(idx => idx.InlineNo == _cubeExtents.IExtent.Last && idx.CrosslineNo == _cubeExtents.JExtent.Last).First().Y;

            var zunit = UnitDimension.Distance;
            double zStart = _cubeExtents.SampleExtent.First;
            double zInc = _cubeExtents.SampleExtent.Step;
            // With TWT, a start of 0 and a step of 0.004 become 0 and 4, and the Z dimension
            // switches to time; otherwise the values pass through as distance.
            if (_domain == VerticalDomain.TWT)
            {
                //Convert Segy from Higher unit to Lower one
                zStart *= 1000;
                zInc *= 1000;
                zunit = UnitDimension.Time;
            }
            // Feet is written as "ft"; a time domain is written as "ms" with factor 0.001; any
            // other unit is written as metres.
            var zUnitOfM = "m";
            var zConversionToOthers = 1.0;
            // Feet is tested first, so a feet unit wins over the TWT label even when the Z
            // dimension was set to time above.
            if (_cubeExtents.SampleExtent.Unit == VerticalUnitOfDomain.ft)
            {
                zUnitOfM = "ft";
                zConversionToOthers = Ma.METERS_PER_FOOT;
            }
            else if (_domain == VerticalDomain.TWT) //TWT MiliSeconds
            {
                zUnitOfM = "ms";
                zConversionToOthers = 0.001;
            }

            // Corners are passed in the order (first inline, first crossline), (last, first),
            // (first, last), (last, last); the brick size is the same BrickSize that Run uses as
            // its stride.
            var args = new ZgyWriterArgs()
                .Filename(_outputZgyFile)
                .Size(_cubeExtents.IExtent.Count, _cubeExtents.JExtent.Count, _cubeExtents.SampleExtent.Count)
                .BrickSize(BrickSize[0], BrickSize[1], BrickSize[2])
                .DataType(SampleDataType.Float)
                .ZUnit(zunit, zUnitOfM, zConversionToOthers)
                .HUnit(UnitDimension.Distance, "m", 1.0)
                .InlStart(_cubeExtents.IExtent.First)
                .InlInc(_cubeExtents.IExtent.Step)
                .CrlStart(_cubeExtents.JExtent.First)
                .CrlInc(_cubeExtents.JExtent.Step)
                .ZStart((float)zStart)
                .ZInc((float)zInc)
                .Corners(new double[][] { new double[] { x0, y0 }, new double[] { x1, y1 }, new double[] { x2, y2 }, new double[] { x3, y3 } });

            return args;
        }

        /// <summary>
        /// Set to 32 x 32 x 256 (inline, crossline, sample) by the constructor; the loops cast its
        /// values to int, and any change must be made before Run.
        /// </summary>
        public long[] BrickSize;
    }
}
