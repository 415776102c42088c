// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.Data.Raster): raster datasets kept in
// memory (width, height, extent, spatial reference, pixel type, no-data value, bands of cells),
// rasters that view them through their own extent and size, and pixel blocks to read and write.
using System.IO;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data.Raster
{
    public enum RasterPixelType
    {
        UNKNOWN = -1,
        U1 = 0, U2 = 1, U4 = 2,
        S8 = 3, CHAR = 3,
        U8 = 4, UCHAR = 4,
        S16 = 5, SHORT = 5,
        U16 = 6, USHORT = 6,
        S32 = 7, LONG = 7,
        U32 = 8, ULONG = 8,
        F32 = 9, FLOAT = 9,
        F64 = 10, DOUBLE = 10,
    }

    public enum RasterCompressionType { None, LZ77, JPEG, JPEG2000, LERC }

    /// <summary>
    /// The pyramid level and compression type are only kept here, and SaveAs never reads them,
    /// unlike ArcGIS Pro, where they shape the saved dataset.
    /// </summary>
    public sealed class RasterStorageDef
    {
        internal int PyramidLevel { get; private set; } = -1;
        internal RasterCompressionType CompressionType { get; private set; } = RasterCompressionType.LZ77;
        public void SetPyramidLevel(int level) => PyramidLevel = level;
        public void SetCompressionType(RasterCompressionType type) => CompressionType = type;
    }

    /// <summary>The cells of a raster dataset: bands of rows from the top, each cell a double.</summary>
    internal sealed class RasterStore
    {
        internal RasterStore(string name, int width, int height, int bandCount, Envelope extent, RasterPixelType pixelType, double? noData)
        {
            Name = name; Width = width; Height = height; Extent = extent; PixelType = pixelType; NoData = noData;
            Bands = Enumerable.Range(0, bandCount).Select(_ => Enumerable.Repeat(noData ?? 0.0, width * height).ToArray()).ToArray();
        }
        internal string Name { get; }
        internal int Width { get; }
        internal int Height { get; }
        internal Envelope Extent { get; }
        internal SpatialReference SpatialReference => Extent.SpatialReference;
        internal RasterPixelType PixelType { get; }
        internal double? NoData { get; }
        internal double[][] Bands { get; }
        /// <summary>The GeoTIFF file behind a dataset of a folder; Refresh writes the cells back to it.</summary>
        internal string FilePath { get; set; }
        internal bool Dirty { get; set; }

        /// <summary>The column and row (fractional, from the top left) of a map position in the dataset's grid.</summary>
        internal (double Column, double Row) CellAt(double x, double y) =>
            ((x - Extent.XMin) / (Extent.Width / Width), (Extent.YMax - y) / (Extent.Height / Height));
    }

    public sealed class RasterDatasetDefinition : Definition
    {
        private readonly RasterStore _store;
        internal RasterDatasetDefinition(RasterStore store) { _store = store; }
        public override string GetName() => _store.Name;
        public override DatasetType DatasetType => DatasetType.RasterDataset;
    }

    public abstract class BasicRasterDataset : Dataset
    {
        internal readonly RasterStore Store;
        private readonly Datastore _datastore;
        internal BasicRasterDataset(RasterStore store, Datastore datastore) { Store = store; _datastore = datastore; }
        public override string GetName() => Store.Name;
        public override Datastore GetDatastore() => _datastore;
        public abstract Raster CreateDefaultRaster();
    }

    public sealed class RasterDataset : BasicRasterDataset
    {
        internal RasterDataset(RasterStore store, Datastore datastore) : base(store, datastore) { }
        public override Raster CreateDefaultRaster() => new(this, Enumerable.Range(0, Math.Min(3, Store.Bands.Length)).ToArray());
        public Raster CreateFullRaster() => new(this, Enumerable.Range(0, Store.Bands.Length).ToArray());
        public RasterBand GetBand(int index) => new(Store, GetDatastore(), index);
    }

    public sealed class RasterBand : BasicRasterDataset
    {
        private readonly int _band;
        internal RasterBand(RasterStore store, Datastore datastore, int band) : base(store, datastore)
        {
            if (band < 0 || band >= store.Bands.Length) throw new ArgumentOutOfRangeException(nameof(band));
            _band = band;
        }
        public override Raster CreateDefaultRaster() => new(this, new[] { _band });
    }

    public sealed class PixelBlock : IDisposable
    {
        private readonly Array[] _planes;
        private readonly byte[][] _masks;
        private readonly RasterPixelType _pixelType;

        internal PixelBlock(int width, int height, int planes, RasterPixelType pixelType)
        {
            Width = width; Height = height; _pixelType = pixelType;
            var type = ClrType(pixelType);
            _planes = Enumerable.Range(0, planes).Select(_ => Array.CreateInstance(type, width, height)).ToArray();
            _masks = Enumerable.Range(0, planes).Select(_ => Enumerable.Repeat((byte)0xFF, (width * height + 7) / 8).ToArray()).ToArray();
        }
        internal int Width { get; }
        internal int Height { get; }
        public int GetWidth() => Width;
        public int GetHeight() => Height;
        public int GetPlaneCount() => _planes.Length;
        public RasterPixelType GetPixelType(int plane) => _pixelType;

        /// <summary>The cells of a plane as T[column, row].</summary>
        public Array GetPixelData(int plane, bool copy) => copy ? (Array)_planes[plane].Clone() : _planes[plane];
        public void SetPixelData(int plane, Array data)
        {
            if (data.Rank != 2 || data.GetLength(0) != Width || data.GetLength(1) != Height) throw new ArgumentException("The pixel data does not fit the block.");
            for (int c = 0; c < Width; c++)
                for (int r = 0; r < Height; r++)
                    _planes[plane].SetValue(Convert.ChangeType(data.GetValue(c, r), _planes[plane].GetType().GetElementType()), c, r);
        }

        /// <summary>One bit per cell, row by row, most significant bit first; a set bit is a valid cell.</summary>
        public Array GetNoDataMask(int plane, bool copy) => copy ? (Array)_masks[plane].Clone() : _masks[plane];
        public void SetNoDataMask(int plane, Array mask) => Array.Copy(mask, _masks[plane], Math.Min(mask.Length, _masks[plane].Length));

        public object GetValue(int plane, int x, int y) => _planes[plane].GetValue(x, y);

        internal void Set(int plane, int x, int y, double value, bool valid)
        {
            _planes[plane].SetValue(Convert.ChangeType(value, _planes[plane].GetType().GetElementType()), x, y);
            int bit = y * Width + x;
            if (valid) _masks[plane][bit / 8] |= (byte)(0x80 >> (bit % 8));
            else _masks[plane][bit / 8] &= (byte)~(0x80 >> (bit % 8));
        }

        internal (double Value, bool Valid) Get(int plane, int x, int y)
        {
            int bit = y * Width + x;
            return (Convert.ToDouble(_planes[plane].GetValue(x, y)), (_masks[plane][bit / 8] & (0x80 >> (bit % 8))) != 0);
        }

        public void Dispose() { }

        internal static Type ClrType(RasterPixelType t) => t switch
        {
            RasterPixelType.U1 or RasterPixelType.U2 or RasterPixelType.U4 or RasterPixelType.U8 => typeof(byte),
            RasterPixelType.S8 => typeof(sbyte),
            RasterPixelType.S16 => typeof(short),
            RasterPixelType.U16 => typeof(ushort),
            RasterPixelType.S32 => typeof(int),
            RasterPixelType.U32 => typeof(uint),
            RasterPixelType.F64 => typeof(double),
            _ => typeof(float),
        };
    }

    /// <summary>
    /// A view of a dataset's bands through its own extent, size, spatial reference, pixel type and
    /// no-data value; reads resample the dataset's cells onto the view's grid.
    /// </summary>
    public sealed class Raster : IDisposable
    {
        private readonly BasicRasterDataset _dataset;
        private readonly int[] _bands;
        private Envelope _extent;
        private int _width, _height;
        private SpatialReference _sr;
        private RasterPixelType _pixelType;
        private double? _noData;
        private RasterResamplingType _resampling = RasterResamplingType.NearestNeighbor;
        private ProjectionTransformation _toStore;

        internal Raster(BasicRasterDataset dataset, int[] bands)
        {
            _dataset = dataset; _bands = bands;
            var s = dataset.Store;
            _extent = s.Extent; _width = s.Width; _height = s.Height; _sr = s.SpatialReference; _pixelType = s.PixelType; _noData = s.NoData;
        }

        private RasterStore Store => _dataset.Store;

        /// <summary>From the view's spatial reference to the dataset's, made once per spatial reference.</summary>
        private ProjectionTransformation ToStore => _toStore ??= ProjectionTransformation.Create(_sr, Store.SpatialReference);

        public Envelope GetExtent() => _extent;
        public void SetExtent(Envelope extent) => _extent = EnvelopeBuilderEx.CreateEnvelope(extent.XMin, extent.YMin, extent.XMax, extent.YMax, _sr);
        public int GetWidth() => _width;
        public void SetWidth(int width) => _width = width;
        public int GetHeight() => _height;
        public void SetHeight(int height) => _height = height;
        public SpatialReference GetSpatialReference() => _sr;
        public void SetSpatialReference(SpatialReference sr)
        {
            _sr = sr;
            _toStore = null;
            _extent = EnvelopeBuilderEx.CreateEnvelope(_extent.XMin, _extent.YMin, _extent.XMax, _extent.YMax, sr);
        }
        public RasterPixelType GetPixelType() => _pixelType;
        public void SetPixelType(RasterPixelType pixelType) => _pixelType = pixelType;
        public void SetResamplingType(RasterResamplingType type) => _resampling = type;
        public int GetBandCount() => _bands.Length;
        public RasterBand GetBand(int index) => new(Store, _dataset.GetDatastore(), _bands[index]);
        public BasicRasterDataset GetRasterDataset() => _dataset;
        public Tuple<double, double> GetMeanCellSize() => Tuple.Create(_extent.Width / _width, _extent.Height / _height);
        /// <summary>
        /// Every raster says it can be edited in this stub, unlike ArcGIS Pro, where the answer
        /// depends on the raster and its datastore.
        /// </summary>
        public bool CanEdit() => true;
        public void Refresh()
        {
            if (Store.FilePath != null && Store.Dirty)
            {
                GeoTiff.Write(Store, Store.FilePath);
                Store.Dirty = false;
            }
        }
        /// <summary>
        /// Dispose does nothing here, like PixelBlock.Dispose, unlike ArcGIS Pro, where disposing
        /// frees the raster's resources.
        /// </summary>
        public void Dispose() { }

        /// <summary>The no-data value as an array of the pixel type, one per band, or null when there is none.</summary>
        public object GetNoDataValue()
        {
            if (_noData == null) return null;
            // Every element repeats the one no-data value of the view, unlike ArcGIS Pro, where
            // the array can hold a different value for each band.
            var a = Array.CreateInstance(PixelBlock.ClrType(_pixelType), _bands.Length);
            for (int i = 0; i < a.Length; i++) a.SetValue(Convert.ChangeType(_noData.Value, a.GetType().GetElementType()), i);
            return a;
        }

        public void SetNoDataValue(object noData)
        {
            if (noData is Array a) noData = a.Length > 0 ? a.GetValue(0) : null;
            _noData = noData == null ? null : Convert.ToDouble(noData);
        }

        public Tuple<int, int> MapToPixel(double x, double y) =>
            Tuple.Create((int)Math.Floor((x - _extent.XMin) / (_extent.Width / _width)), (int)Math.Floor((_extent.YMax - y) / (_extent.Height / _height)));

        /// <summary>The map position of a cell's centre.</summary>
        public Tuple<double, double> PixelToMap(int column, int row) =>
            Tuple.Create(_extent.XMin + (column + 0.5) * _extent.Width / _width, _extent.YMax - (row + 0.5) * _extent.Height / _height);

        public PixelBlock CreatePixelBlock(int width, int height) => new(width, height, _bands.Length, _pixelType);

        public void Read(int column, int row, PixelBlock pixelBlock)
        {
            for (int r = 0; r < pixelBlock.Height; r++)
            {
                for (int c = 0; c < pixelBlock.Width; c++)
                {
                    var (x, y) = PixelToMap(column + c, row + r);
                    for (int p = 0; p < _bands.Length; p++)
                    {
                        var v = Sample(_bands[p], x, y);
                        pixelBlock.Set(p, c, r, v ?? _noData ?? 0, v.HasValue);
                    }
                }
            }
        }

        /// <summary>Writes each cell of the block into the dataset cell under its centre; masked-out cells get the no-data value.</summary>
        public void Write(int column, int row, PixelBlock pixelBlock)
        {
            var s = Store;
            for (int r = 0; r < pixelBlock.Height; r++)
            {
                for (int c = 0; c < pixelBlock.Width; c++)
                {
                    var (mx, my) = PixelToMap(column + c, row + r);
                    var (x, y) = ToStore.Transform(mx, my);
                    var (fc, fr) = s.CellAt(x, y);
                    int sc = (int)Math.Floor(fc), sr = (int)Math.Floor(fr);
                    if (sc < 0 || sr < 0 || sc >= s.Width || sr >= s.Height) continue;
                    for (int p = 0; p < Math.Min(_bands.Length, pixelBlock.GetPlaneCount()); p++)
                    {
                        var (v, valid) = pixelBlock.Get(p, c, r);
                        s.Bands[_bands[p]][sr * s.Width + sc] = valid ? v : s.NoData ?? _noData ?? v;
                    }
                }
            }
            s.Dirty = true;
        }

        /// <summary>The value of one cell of this view, or null where it has no data.</summary>
        public object GetPixelValue(int band, int column, int row)
        {
            var (x, y) = PixelToMap(column, row);
            var v = Sample(_bands[band], x, y);
            return v.HasValue ? Convert.ChangeType(v.Value, PixelBlock.ClrType(_pixelType)) : null;
        }

        public RasterDataset SaveAs(string name, Datastore datastore, string format) => SaveAs(name, datastore, format, null);

        /// <summary>
        /// Writes this view, as resampled onto its grid, as a new dataset of the datastore: a
        /// GeoTIFF file in a folder, else a raster of the geodatabase.
        /// </summary>
        public RasterDataset SaveAs(string name, Datastore datastore, string format, RasterStorageDef storageDef)
        {
            // The format argument and storageDef are ignored here: a folder always gets a GeoTIFF
            // file and a geodatabase an in-memory raster, with no pyramids or compression, unlike
            // ArcGIS Pro, which writes the named format with the storage settings.
            var store = new RasterStore(name, _width, _height, _bands.Length, _extent, _pixelType, _noData);
            var block = CreatePixelBlock(_width, _height);
            Read(0, 0, block);
            for (int p = 0; p < _bands.Length; p++)
                for (int r = 0; r < _height; r++)
                    for (int c = 0; c < _width; c++)
                    {
                        var (v, valid) = block.Get(p, c, r);
                        store.Bands[p][r * _width + c] = valid ? v : _noData ?? v;
                    }
            if (datastore is FileSystemDatastore)
            {
                store.FilePath = Path.Combine(datastore.Store.Path, name);
                GeoTiff.Write(store, store.FilePath);
            }
            else
            {
                lock (datastore.Store) datastore.Store.Rasters[name] = store;
            }
            return new RasterDataset(store, datastore);
        }

        /// <summary>The dataset's value at a map position, by the resampling type; null outside it or on no-data.</summary>
        private double? Sample(int band, double x, double y)
        {
            var s = Store;
            (x, y) = ToStore.Transform(x, y);
            var (fc, fr) = s.CellAt(x, y);
            if (fc < 0 || fr < 0 || fc >= s.Width || fr >= s.Height) return null;
            double? Cell(int c, int r)
            {
                c = Math.Clamp(c, 0, s.Width - 1);
                r = Math.Clamp(r, 0, s.Height - 1);
                double v = s.Bands[band][r * s.Width + c];
                return s.NoData.HasValue && v == s.NoData.Value ? null : v;
            }
            if (_resampling == RasterResamplingType.NearestNeighbor) return Cell((int)fc, (int)fr);
            // Other types are resampled bilinearly between the four nearest cell centres.
            double gx = fc - 0.5, gy = fr - 0.5;
            int c0 = (int)Math.Floor(gx), r0 = (int)Math.Floor(gy);
            double tx = gx - c0, ty = gy - r0;
            var v00 = Cell(c0, r0); var v10 = Cell(c0 + 1, r0); var v01 = Cell(c0, r0 + 1); var v11 = Cell(c0 + 1, r0 + 1);
            if (v00 == null || v10 == null || v01 == null || v11 == null) return Cell((int)fc, (int)fr);
            return (v00.Value * (1 - tx) + v10.Value * tx) * (1 - ty) + (v01.Value * (1 - tx) + v11.Value * tx) * ty;
        }
    }
}
