// Stand-in for the ArcGIS Pro host SDK (raster files): a raster dataset that lives in a folder
// is a GeoTIFF file. This reads and writes uncompressed, striped or tiled GeoTIFFs (the form
// GDAL writes by default) with their pixel size, tie point, EPSG code and GDAL no-data tag.
using System.Globalization;
using System.IO;
using System.Text;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data.Raster
{
    internal static class GeoTiff
    {
        internal static RasterStore Read(string path, string name)
        {
            var b = File.ReadAllBytes(path);
            bool le = b[0] == (byte)'I';
            if (U16(b, 2, le) != 42) throw new NotSupportedException($"{path} is not a classic TIFF file.");
            long ifd = U32(b, 4, le);
            var tags = new Dictionary<int, (int Type, long Count, long Offset)>();
            int n = U16(b, ifd, le);
            for (int i = 0; i < n; i++)
            {
                long e = ifd + 2 + i * 12;
                int type = U16(b, e + 2, le);
                long count = U32(b, e + 4, le);
                long size = count * TypeSize(type);
                tags[U16(b, e, le)] = (type, count, size <= 4 ? e + 8 : U32(b, e + 8, le));
            }
            double[] Vals(int tag, double fallback = 0)
            {
                if (!tags.TryGetValue(tag, out var t)) return new[] { fallback };
                return Enumerable.Range(0, (int)t.Count).Select(i => (double)(t.Type switch
                {
                    3 => U16(b, t.Offset + i * 2, le),
                    4 => U32(b, t.Offset + i * 4, le),
                    12 => BitConverter.Int64BitsToDouble(le ? BitConverter.ToInt64(b, (int)(t.Offset + i * 8)) : BitConverter.ToInt64(b.Skip((int)(t.Offset + i * 8)).Take(8).Reverse().ToArray())),
                    _ => b[t.Offset + i],
                })).ToArray();
            }
            if (Vals(259, 1)[0] != 1) throw new NotSupportedException($"{path} is compressed; only uncompressed GeoTIFFs are read.");
            int width = (int)Vals(256)[0], height = (int)Vals(257)[0], bands = (int)Vals(277, 1)[0];
            int bits = (int)Vals(258, 8)[0], format = (int)Vals(339, 1)[0];
            bool planar = Vals(284, 1)[0] == 2;
            var pixelType = (bits, format) switch
            {
                (8, 2) => RasterPixelType.S8, (8, _) => RasterPixelType.U8, (16, 2) => RasterPixelType.S16, (16, _) => RasterPixelType.U16,
                (32, 3) => RasterPixelType.F32, (32, 2) => RasterPixelType.S32, (32, _) => RasterPixelType.U32, (64, _) => RasterPixelType.F64,
                _ => throw new NotSupportedException($"{path}: {bits}-bit samples are not supported."),
            };
            double? noData = tags.TryGetValue(42113, out var nd)
                ? double.Parse(Encoding.ASCII.GetString(b, (int)nd.Offset, (int)nd.Count).TrimEnd('\0'), CultureInfo.InvariantCulture) : null;
            var scale = Vals(33550, 1);
            var tie = Vals(33922);
            double xmin = tie.Length >= 6 ? tie[3] - tie[0] * scale[0] : 0, ymax = tie.Length >= 6 ? tie[4] + tie[1] * scale[1] : height;
            var extent = EnvelopeBuilderEx.CreateEnvelope(xmin, ymax - height * scale[1], xmin + width * scale[0], ymax, SpatialReferenceOf(Vals(34735)));
            var store = new RasterStore(name, width, height, bands, extent, pixelType, noData) { FilePath = path };

            int bytes = bits / 8;
            bool tiled = tags.ContainsKey(322);
            int blockW = tiled ? (int)Vals(322)[0] : width, blockH = tiled ? (int)Vals(323)[0] : (int)Vals(278, height)[0];
            var offsets = Vals(tiled ? 324 : 273);
            int across = (width + blockW - 1) / blockW, down = (height + blockH - 1) / blockH;
            for (int k = 0; k < offsets.Length; k++)
            {
                int plane = planar ? k / (across * down) : 0, block = planar ? k % (across * down) : k;
                int x0 = block % across * blockW, y0 = block / across * blockH;
                int samples = planar ? 1 : bands;
                for (int r = 0; r < blockH && y0 + r < height; r++)
                    for (int c = 0; c < blockW && x0 + c < width; c++)
                        for (int s = 0; s < samples; s++)
                        {
                            long at = (long)offsets[k] + ((long)(r * blockW + c) * samples + s) * bytes;
                            store.Bands[planar ? plane : s][(y0 + r) * width + x0 + c] = Sample(b, at, pixelType, le);
                        }
            }
            return store;
        }

        /// <summary>Writes the store as a little-endian, uncompressed, band-interleaved GeoTIFF in one strip.</summary>
        internal static void Write(RasterStore s, string path)
        {
            int bytes = System.Runtime.InteropServices.Marshal.SizeOf(PixelBlock.ClrType(s.PixelType));
            int bands = s.Bands.Length;
            var data = new byte[(long)s.Width * s.Height * bands * bytes];
            for (int i = 0; i < s.Width * s.Height; i++)
                for (int k = 0; k < bands; k++)
                    Put(data, ((long)i * bands + k) * bytes, s.Bands[k][i], s.PixelType);
            int format = s.PixelType is RasterPixelType.F32 or RasterPixelType.F64 ? 3 : s.PixelType is RasterPixelType.S8 or RasterPixelType.S16 or RasterPixelType.S32 ? 2 : 1;
            var e = s.Extent;
            int epsg = s.SpatialReference?.Wkid ?? 0;
            var keys = new List<ushort> { 1, 1, 0, 0 };
            if (epsg != 0)
            {
                bool geographic = s.SpatialReference.IsGeographic;
                keys.AddRange(new ushort[] { 1024, 0, 1, (ushort)(geographic ? 2 : 1), (ushort)(geographic ? 2048 : 3072), 0, 1, (ushort)epsg });
            }
            keys[3] = (ushort)((keys.Count - 4) / 4);
            var entries = new List<(int Tag, int Type, int Count, byte[] Value)>
            {
                (256, 4, 1, BitConverter.GetBytes((uint)s.Width)),
                (257, 4, 1, BitConverter.GetBytes((uint)s.Height)),
                (258, 3, bands, Enumerable.Repeat(BitConverter.GetBytes((ushort)(bytes * 8)), bands).SelectMany(x => x).ToArray()),
                (259, 3, 1, BitConverter.GetBytes((ushort)1)),
                (262, 3, 1, BitConverter.GetBytes((ushort)1)),
                (273, 4, 1, new byte[4]),
                (277, 3, 1, BitConverter.GetBytes((ushort)bands)),
                (278, 4, 1, BitConverter.GetBytes((uint)s.Height)),
                (279, 4, 1, BitConverter.GetBytes((uint)data.Length)),
                (284, 3, 1, BitConverter.GetBytes((ushort)1)),
                (339, 3, bands, Enumerable.Repeat(BitConverter.GetBytes((ushort)format), bands).SelectMany(x => x).ToArray()),
                (33550, 12, 3, new[] { e.Width / s.Width, e.Height / s.Height, 0.0 }.SelectMany(BitConverter.GetBytes).ToArray()),
                (33922, 12, 6, new[] { 0.0, 0, 0, e.XMin, e.YMax, 0 }.SelectMany(BitConverter.GetBytes).ToArray()),
                (34735, 3, keys.Count, keys.SelectMany(BitConverter.GetBytes).ToArray()),
            };
            if (s.NoData.HasValue)
            {
                var text = Encoding.ASCII.GetBytes(s.NoData.Value.ToString("R", CultureInfo.InvariantCulture) + "\0");
                entries.Add((42113, 2, text.Length, text));
            }
            using var w = new BinaryWriter(File.Create(path));
            w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42); w.Write((uint)8);
            long extra = 8 + 2 + entries.Count * 12 + 4;
            long dataOffset = extra + entries.Where(x => x.Value.Length > 4).Sum(x => x.Value.Length + x.Value.Length % 2);
            w.Write((ushort)entries.Count);
            var tail = new List<byte[]>();
            foreach (var (tag, type, count, value) in entries)
            {
                w.Write((ushort)tag); w.Write((ushort)type); w.Write((uint)count);
                var v = tag == 273 ? BitConverter.GetBytes((uint)dataOffset) : value;
                if (v.Length <= 4) { w.Write(v); w.Write(new byte[4 - v.Length]); }
                else { w.Write((uint)extra); extra += v.Length + v.Length % 2; tail.Add(v); }
            }
            w.Write((uint)0);
            foreach (var v in tail) { w.Write(v); if (v.Length % 2 == 1) w.Write((byte)0); }
            w.Write(data);
        }

        private static SpatialReference SpatialReferenceOf(double[] geoKeys)
        {
            for (int i = 4; i + 3 < geoKeys.Length; i += 4)
            {
                if ((geoKeys[i] == 3072 || geoKeys[i] == 2048) && geoKeys[i + 1] == 0 && geoKeys[i + 3] > 0 && geoKeys[i + 3] < 32767)
                    return SpatialReferenceBuilder.CreateSpatialReference((int)geoKeys[i + 3]);
            }
            return null;
        }

        private static int TypeSize(int type) => type switch { 3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 or 16 => 8, _ => 1 };
        private static int U16(byte[] b, long at, bool le) => le ? BitConverter.ToUInt16(b, (int)at) : b[at] << 8 | b[at + 1];
        private static long U32(byte[] b, long at, bool le) => le ? BitConverter.ToUInt32(b, (int)at) : (long)b[at] << 24 | (long)b[at + 1] << 16 | (long)b[at + 2] << 8 | b[at + 3];

        private static double Sample(byte[] b, long at, RasterPixelType t, bool le)
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(PixelBlock.ClrType(t));
            var v = new byte[size];
            Array.Copy(b, at, v, 0, size);
            if (!le) Array.Reverse(v);
            return t switch
            {
                RasterPixelType.S8 => (sbyte)v[0], RasterPixelType.U8 => v[0],
                RasterPixelType.S16 => BitConverter.ToInt16(v), RasterPixelType.U16 => BitConverter.ToUInt16(v),
                RasterPixelType.S32 => BitConverter.ToInt32(v), RasterPixelType.U32 => BitConverter.ToUInt32(v),
                RasterPixelType.F64 => BitConverter.ToDouble(v), _ => BitConverter.ToSingle(v),
            };
        }

        private static void Put(byte[] data, long at, double value, RasterPixelType t)
        {
            byte[] v = t switch
            {
                RasterPixelType.S8 => new[] { (byte)(sbyte)value }, RasterPixelType.U8 => new[] { (byte)value },
                RasterPixelType.S16 => BitConverter.GetBytes((short)value), RasterPixelType.U16 => BitConverter.GetBytes((ushort)value),
                RasterPixelType.S32 => BitConverter.GetBytes((int)value), RasterPixelType.U32 => BitConverter.GetBytes((uint)value),
                RasterPixelType.F64 => BitConverter.GetBytes(value), _ => BitConverter.GetBytes((float)value),
            };
            Array.Copy(v, 0, data, at, v.Length);
        }
    }
}
