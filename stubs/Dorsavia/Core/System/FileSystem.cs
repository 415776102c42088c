// Stand-in for the Dorsavia licensing SDK's file system abstraction (Dorsavia.Core.System.IO
// IFileSystem, FileSystem): the members the token stores and hardware id generators call.
namespace Dorsavia.Core.System.IO;

public interface IFileSystem
{
    string Combine(string path1, string path2);
    void CreateDirectory(string path);
    string[] GetFiles(string path);
    string[] GetFiles(string path, string searchPattern);
    string ReadAllText(string path);
    Task<string> ReadAllTextAsync(string path);
    void WriteAllText(string path, string contents);
    void Delete(string path);
}

public class FileSystem : IFileSystem
{
    public string Combine(string path1, string path2) => Path.Combine(path1, path2);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public string[] GetFiles(string path) => Directory.GetFiles(path);
    public string[] GetFiles(string path, string searchPattern) => Directory.GetFiles(path, searchPattern);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public Task<string> ReadAllTextAsync(string path) => File.ReadAllTextAsync(path);
    public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
    public void Delete(string path) => File.Delete(path);
}
