// Stand-in for the Scientific DataSet library: how DataSet.Open treats the file.
namespace Microsoft.Research.Science.Data
{
    public enum ResourceOpenMode
    {
        /// <summary>Creates a new file, replacing one that exists.</summary>
        Create
    }
}
