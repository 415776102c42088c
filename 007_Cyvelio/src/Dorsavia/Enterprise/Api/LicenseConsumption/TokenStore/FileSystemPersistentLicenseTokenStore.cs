/*
 * Stores each license token as one file named leaseId_licensedItemName inside an authz folder, so
 * lookups and removals are filename wildcard searches. The constructor resolves that folder and
 * creates it. When a protector is supplied, Save writes Protect output and every read passes file
 * text through Unprotect. Dispose releases the protector if it is disposable.
 */
using Dorsavia.Core.Config;
using Dorsavia.Core.DataProtection;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;

internal sealed class FileSystemPersistentLicenseTokenStore : ILicenseTokenStore
{
  private readonly IFileSystem    _fileSystem;
  private readonly string         _rootDirectory;
  private readonly ILicenseTokenProtector? _dataProtector;
  private          bool           _disposed;

  private const string SUBFOLDER = "authz";
  /// <summary>
  /// Precedence: rootDirectory if not null, otherwise the config token path if not blank, otherwise
  /// the local application data folder. appName is appended if set, then authz. For example, a null
  /// root, a blank TokenPath and appName "App" give LocalAppData/App/authz.
  /// </summary>
  private static string ResolveRootFolder(string? appName, string? rootDirectory, string? configTokenPath, IFileSystem fileSystem)
  {
    // Throws only when all three are blank; any one of them is enough.
    if (String.IsNullOrWhiteSpace(configTokenPath) && String.IsNullOrWhiteSpace(appName) && String.IsNullOrWhiteSpace(rootDirectory))
    {
      throw new ArgumentException("At least one of appName, rootDirectory or DorsaviaConfig.TokenPath must be specified");
    }

    var usrPath           = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    string basePath       = rootDirectory ?? (String.IsNullOrWhiteSpace(configTokenPath) ? usrPath : configTokenPath);

    basePath              = String.IsNullOrWhiteSpace(appName) ? basePath : fileSystem.Combine(basePath, appName);

    return fileSystem.Combine(basePath, SUBFOLDER);
  }
  
  internal FileSystemPersistentLicenseTokenStore(string? appName, string? rootDirectory, IConfig config, IFileSystem fileSystem, ILicenseTokenProtector? dataProtector = null)
  {
    ThrowHelper.ThrowIfNull(config);
    ThrowHelper.ThrowIfNull(fileSystem);
    
    _fileSystem           = fileSystem;

    var rootAuthzFolder   = ResolveRootFolder(appName, rootDirectory, config.TokenPath, fileSystem);

    _fileSystem.CreateDirectory(rootAuthzFolder);

    _rootDirectory        = rootAuthzFolder;

    _fileSystem.CreateDirectory(_rootDirectory);

    _dataProtector        = dataProtector;
  }

  private string UnprotectFileContents(string contents)
  {
    // Without a protector the file text is returned unchanged.
    return _dataProtector?.Unprotect(contents) ?? contents;
  }

  private IEnumerable<string> ReadFileContents(IEnumerable<string> files)
  {
    // Deferred: files are read and unprotected when the caller enumerates, not when All or
    // GetByLicensedItemName returns.
    return files.Select(f => UnprotectFileContents(_fileSystem.ReadAllText(f)));
  }


  public IEnumerable<string> All
  {
    get
    {
      var files = _fileSystem.GetFiles(_rootDirectory);

      return ReadFileContents(files);
    }
  }

  public string GetByLeaseId(Guid leaseId)
  {
    var fileName    = $"{leaseId}_*";
    var files       = _fileSystem.GetFiles(_rootDirectory, fileName);

    if (files.Length == 0)
    {
      throw new ArgumentException("No token found for leaseId.", nameof(leaseId));
    }

    // More than one match means the lease was saved under several item names. This is reported
    // instead of picking one.
    if (files.Length > 1)
    {
      throw new InvalidOperationException("Multiple tokens found for lease id.");
    }
    
    return UnprotectFileContents(_fileSystem.ReadAllText(files[0]));
  }

  public IEnumerable<string> GetByLicensedItemName(string licensedItemName)
  {
    // Matches any lease id followed by '_' and the given name.
    var fileName    = $"*_{licensedItemName}";
    var files       = _fileSystem.GetFiles(_rootDirectory, fileName);

    return ReadFileContents(files);
  }

  public void Save(Guid leaseId, string licensedItemName, string licenseToken)
  {
    // Saving the same lease and name again overwrites the file; a different name creates a second
    // file for that lease.
    var fileName    = $"{leaseId}_{licensedItemName}";
    var filePath    = _fileSystem.Combine(_rootDirectory, fileName);
    var contens     = _dataProtector?.Protect(licenseToken) ?? licenseToken;
    
    _fileSystem.WriteAllText(filePath, contens);
  } 

  public void Remove(Guid leaseId)
  {
    // Deletes every file for the lease, whatever item name it was saved with.
    var files       = _fileSystem.GetFiles(_rootDirectory, $"{leaseId}_*");

    DeleteFiles(files);
  }

  public void Clear()
  {
    var files = _fileSystem.GetFiles(_rootDirectory);

    DeleteFiles(files);
  }

  private void DeleteFiles(string[] files)
  {
    if (files.Length == 0)
    {
      return;
    }
    
    foreach (var f in files)
    {
      _fileSystem.Delete(f);
    }
  }

  private void Dispose(bool disposing)
  {
    if (!_disposed)
    {
      // The protector is disposed only if it implements IDisposable; the flag turns repeat calls
      // into no-ops.
      if (disposing)
      {
        (_dataProtector as IDisposable)?.Dispose();
      }

      _disposed = true;
    }
  }

  public void Dispose()
  {
    Dispose(disposing: true);
  }
}
