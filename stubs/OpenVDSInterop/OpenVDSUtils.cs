// Stand-in for the native C++/CLI OpenVDS helper OpenVDSInterop.OpenVDSUtils: copies a VDS volume.
// Local paths and file:// URLs are copied here; cloud URLs (s3://, azure://, azureSAS://) are not
// reachable from this stand-in and give a failed result.
namespace OpenVDSInterop;

public class RunningResult
{
    public bool isSuccess { get; set; }
    public string errorOrResult { get; set; } = "";
}

public static class OpenVDSUtils
{
    public static RunningResult VdsCopy(string source, string target, string sourceConnection, string targetConnection)
    {
        var from = VdsFile.LocalPath(source);
        var to = VdsFile.LocalPath(target);
        if (from == null || to == null)
            return new RunningResult { isSuccess = false, errorOrResult = $"Copying {source} to {target}: only local VDS files are supported." };
        try
        {
            // Opening checks that the source is a VDS volume before anything is written.
            VdsFile.Open(from);
            var dir = Path.GetDirectoryName(Path.GetFullPath(to));
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.Copy(from, to, true);
            return new RunningResult { isSuccess = true, errorOrResult = to };
        }
        catch (Exception e)
        {
            return new RunningResult { isSuccess = false, errorOrResult = e.Message };
        }
    }
}
