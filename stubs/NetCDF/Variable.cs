// Stand-in for the Scientific DataSet library: a named variable over named dimensions. Data put
// into it is held until DataSet.Commit writes it; each dimension is as long as the data put along it.
using System.Runtime.InteropServices;

namespace Microsoft.Research.Science.Data
{
    public abstract class Variable
    {
        internal readonly List<(int[] Origin, Array Data)> Pieces = new();

        internal Variable(string name, string[] dimensions)
        {
            Name = name;
            Dimensions = dimensions;
        }

        public string Name { get; }
        internal string[] Dimensions { get; }
        internal abstract Type ElementType { get; }
        public MetadataDictionary Metadata { get; } = new();

        /// <summary>Puts the whole array at the variable's start.</summary>
        public void PutData(Array a) => PutData(new int[Dimensions.Length], a);

        /// <summary>Puts the array with its first element at origin, one index per dimension.</summary>
        public void PutData(int[] origin, Array a)
        {
            if (a.Rank != Dimensions.Length || origin.Length != Dimensions.Length)
                throw new ArgumentException($"Variable {Name} has rank {Dimensions.Length}.");
            if (a.GetType().GetElementType() != ElementType)
                throw new ArgumentException($"Variable {Name} holds {ElementType}.");
            Pieces.Add(((int[])origin.Clone(), (Array)a.Clone()));
        }

        /// <summary>Length the data put so far needs along dimension d.</summary>
        internal int Extent(int d) => Pieces.Count == 0 ? 0 : Pieces.Max(p => p.Origin[d] + p.Data.GetLength(d));

        internal void Write(int ncid, int varid)
        {
            foreach (var (origin, data) in Pieces)
            {
                var start = origin.Select(o => (nuint)o).ToArray();
                var count = Enumerable.Range(0, data.Rank).Select(d => (nuint)data.GetLength(d)).ToArray();
                var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    NetCdfNative.Check(NetCdfNative.nc_put_vara(ncid, varid, start, count, pinned.AddrOfPinnedObject()), $"writing {Name}");
                }
                finally
                {
                    pinned.Free();
                }
            }
        }
    }

    public class Variable<DataType> : Variable
    {
        internal Variable(string name, string[] dimensions) : base(name, dimensions)
        {
        }

        internal override Type ElementType => typeof(DataType);
    }
}
