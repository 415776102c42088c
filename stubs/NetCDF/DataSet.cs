// Stand-in for the Scientific DataSet library: a data set kept in a NetCDF file. Changes are held
// in memory and Commit writes the file through libnetcdf (with autocommit on, Dispose commits).
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Research.Science.Data
{
    public class DataSet : IDisposable
    {
        private readonly string _path;
        private readonly List<Variable> _variables = new();

        private DataSet(string path)
        {
            _path = path;
        }

        /// <summary>Opens the NetCDF file at the given path.</summary>
        public static DataSet Open(string uri, ResourceOpenMode openMode)
        {
            // Unlike the library, which opens a data set according to openMode, this stub ignores
            // the mode and never reads the file, so existing variables and attributes stay
            // invisible.
            return new DataSet(uri);
        }

        public bool IsAutocommitEnabled { get; set; } = true;

        public MetadataDictionary Metadata { get; } = new();

        public Variable<DataType> AddVariable<DataType>(string varName, params string[] dims)
        {
            if (_variables.Any(v => v.Name == varName))
                throw new ArgumentException($"Variable {varName} already exists.");
            NetCdfNative.TypeOf(typeof(DataType));
            var variable = new Variable<DataType>(varName, dims);
            _variables.Add(variable);
            return variable;
        }

        /// <summary>Writes the dimensions, variables, attributes and data to the file.</summary>
        public void Commit()
        {
            var lengths = new Dictionary<string, int>();
            foreach (var v in _variables)
                for (int d = 0; d < v.Dimensions.Length; d++)
                    lengths[v.Dimensions[d]] = Math.Max(lengths.GetValueOrDefault(v.Dimensions[d]), v.Extent(d));

            // NC_CLOBBER replaces any existing file, so after Commit it holds only what was added
            // through this instance.
            NetCdfNative.Check(NetCdfNative.nc_create(_path, NetCdfNative.NC_CLOBBER | NetCdfNative.NC_64BIT_OFFSET, out int ncid), $"creating {_path}");
            try
            {
                var dimIds = new Dictionary<string, int>();
                foreach (var (name, length) in lengths)
                {
                    NetCdfNative.Check(NetCdfNative.nc_def_dim(ncid, name, (nuint)length, out int dimId), $"defining dimension {name}");
                    dimIds[name] = dimId;
                }
                PutAttributes(ncid, NetCdfNative.NC_GLOBAL, Metadata);
                var varIds = new List<int>();
                foreach (var v in _variables)
                {
                    var ids = v.Dimensions.Select(d => dimIds[d]).ToArray();
                    NetCdfNative.Check(NetCdfNative.nc_def_var(ncid, v.Name, NetCdfNative.TypeOf(v.ElementType), ids.Length, ids, out int varId), $"defining {v.Name}");
                    PutAttributes(ncid, varId, v.Metadata);
                    varIds.Add(varId);
                }
                NetCdfNative.Check(NetCdfNative.nc_enddef(ncid), "ending definitions");
                for (int i = 0; i < _variables.Count; i++)
                    _variables[i].Write(ncid, varIds[i]);
            }
            finally
            {
                NetCdfNative.Check(NetCdfNative.nc_close(ncid), $"closing {_path}");
            }
        }

        // A null value has no NetCDF form and is left out.
        private static void PutAttributes(int ncid, int varid, MetadataDictionary metadata)
        {
            foreach (var (name, value) in metadata.Entries)
            {
                switch (value)
                {
                    case null:
                        break;
                    case string text:
                        var bytes = Encoding.UTF8.GetBytes(text);
                        NetCdfNative.Check(NetCdfNative.nc_put_att_text(ncid, varid, name, (nuint)bytes.Length, bytes), $"writing attribute {name}");
                        break;
                    default:
                        var one = Array.CreateInstance(value.GetType(), 1);
                        one.SetValue(value, 0);
                        var pinned = GCHandle.Alloc(one, GCHandleType.Pinned);
                        try
                        {
                            NetCdfNative.Check(NetCdfNative.nc_put_att(ncid, varid, name, NetCdfNative.TypeOf(value.GetType()), 1, pinned.AddrOfPinnedObject()), $"writing attribute {name}");
                        }
                        finally
                        {
                            pinned.Free();
                        }
                        break;
                }
            }
        }

        public void Dispose()
        {
            if (IsAutocommitEnabled)
                Commit();
        }
    }
}
