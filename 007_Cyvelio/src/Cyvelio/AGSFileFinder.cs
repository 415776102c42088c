/*
 * Collects the paths of every "*.ags" file under a base directory, searching subdirectories
 * recursively, into the public Files list. FindFiles creates a finder, runs one walk and returns
 * that list. Calling ProcessDirectory again on the same instance appends the paths again, because
 * Files is never cleared.
 */
namespace Cyvelio;

public class AGSFileFinder
{
    private readonly string baseDir;

    public AGSFileFinder(string basedir)
    {
        baseDir = basedir;
    }

    public static List<string> FindFiles(string dir)
    {
        var f = new AGSFileFinder(dir);
        f.ProcessDirectory();
        return f.Files;
    }


    public List<string> Files = new();

    public void ProcessDirectory()
    {
        ProcessDirectory(baseDir);
    }

    void ProcessFile(string path)
    {
        Files.Add(path);
    }

    /// <summary>
    /// Walks the tree pre-order: the matching files of a directory are added before any of its
    /// subdirectories are entered.
    /// </summary>
    private void ProcessDirectory(string targetDirectory)
    {
        string[] fileEntries = Directory.GetFiles(targetDirectory, "*.ags");
        foreach (var fileName in fileEntries)
            ProcessFile(fileName);

        string[] subdirectoryEntries = Directory.GetDirectories(targetDirectory);
        foreach (var subdirectory in subdirectoryEntries)
            ProcessDirectory(subdirectory);
    }
}
