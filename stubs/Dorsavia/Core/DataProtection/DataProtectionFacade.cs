// Stand-in for the Dorsavia licensing SDK's token protection (Dorsavia.Core.DataProtection
// DataProtectionFacade, IAccessTokenProtector, ILicenseTokenProtector). The protection itself is
// done by Microsoft.AspNetCore.DataProtection, with its key ring in a folder beside the tokens
// (on Windows the keys are themselves protected with DPAPI).
using Microsoft.AspNetCore.DataProtection;
using Dorsavia.Core.Config;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.System.Runtime.InteropServices;

namespace Dorsavia.Core.DataProtection;

public interface IAccessTokenProtector
{
    string Protect(string plaintext);
    string Unprotect(string protectedText);
}

public interface ILicenseTokenProtector
{
    string Protect(string plaintext);
    string Unprotect(string protectedText);
}

public sealed class DataProtectionFacade : IAccessTokenProtector, ILicenseTokenProtector
{
    private const string KeyFolderName = "keys";
    private const string Purpose = "Dorsavia.Core.DataProtection";

    private readonly Lazy<IDataProtector> _protector;

    /// <summary>
    /// The key ring lives under rootFolderPath, else under the configured TokenPath, else under the
    /// user's local application data; nothing is read or written until the first Protect or
    /// Unprotect.
    /// </summary>
    public DataProtectionFacade(IRuntimeInformation runtimeInformation, IFileSystem fileSystem, IConfig config, string? rootFolderPath = null)
    {
        var root = rootFolderPath
            ?? (string.IsNullOrWhiteSpace(config.TokenPath)
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                : config.TokenPath);
        var keyFolder = fileSystem.Combine(root, KeyFolderName);
        _protector = new Lazy<IDataProtector>(() =>
        {
            fileSystem.CreateDirectory(keyFolder);
            var provider = DataProtectionProvider.Create(new DirectoryInfo(keyFolder), builder =>
            {
                if (runtimeInformation.IsWindows())
                {
                    builder.ProtectKeysWithDpapi();
                }
            });
            return provider.CreateProtector(Purpose);
        });
    }

    public string Protect(string plaintext) => _protector.Value.Protect(plaintext);

    public string Unprotect(string protectedText) => _protector.Value.Unprotect(protectedText);
}
