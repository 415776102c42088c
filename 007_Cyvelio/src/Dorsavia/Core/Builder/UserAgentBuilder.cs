/*
 * Assembles a User-Agent string of the form "App/1.0 Sdk/2.0" followed by
 * RuntimeInformation.FrameworkDescription. The SDK part comes from the SDK assembly at
 * construction. The application part comes from the application assembly or from WithApplication.
 * ResolveUserAgentString starts with no application assembly, so its callback must call
 * WithApplication before the string is built.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.Builder;

public class UserAgentBuilder
{
    private readonly string _sdkName;
    private readonly string _sdkVersion;

    private string                    _applicationName;
    private string                    _applicationVersion;

    public UserAgentBuilder(Assembly sdkAssembly) : this(sdkAssembly, Assembly.GetEntryAssembly())
    {
    }

    internal UserAgentBuilder(Assembly sdkAssembly, Assembly applicationAssembly)
        : this(new AssemblyWrapper(sdkAssembly), new AssemblyWrapper(applicationAssembly))
    {
    }

    internal UserAgentBuilder(IAssemblyWrapper sdkAssembly, IAssemblyWrapper applicationAssembly)
    {
        _ = ThrowHelper.ThrowIfNull(sdkAssembly);

        var sdkAssemblyName = sdkAssembly.Name;
        // Only the SDK assembly name is checked for allowed characters; its version and the
        // application assembly's name and version are taken as they are.
        ValidateUserAgentFragment(sdkAssemblyName, "SDK Assembly Name");
        _sdkName        = sdkAssemblyName;
        _sdkVersion     = ResolveVersion(sdkAssembly);

        // A null application assembly leaves both application fields null, so BuildUserAgentString
        // throws until WithApplication sets them.
        _applicationName    = applicationAssembly?.Name;
        _applicationVersion = ResolveVersion(applicationAssembly);
    }

    private static string? ResolveVersion(IAssemblyWrapper? assembly)
        => assembly?.PackageVersion ?? assembly?.FileVersion ?? assembly?.AssemblyVersion;

    public UserAgentBuilder WithApplication(string applicationName, string applicationVersion)
    {
        ValidateUserAgentFragment(applicationName, nameof(applicationName));
        ValidateUserAgentFragment(applicationVersion, nameof(applicationVersion));

        _applicationName        = applicationName;
        _applicationVersion     = applicationVersion;

        return this;
    }

    public UserAgentBuilder WithApplication(string applicationName, Version applicationVersion)
    {
        ValidateUserAgentFragment(applicationName, nameof(applicationName));
        _ = ThrowHelper.ThrowIfNull(applicationVersion);

        _applicationName        = applicationName;
        // Version.ToString supplies the text, so new Version(1, 2) becomes "1.2"; this overload
        // does not pass the version through the character check.
        _applicationVersion     = applicationVersion.ToString();

        return this;
    }

    public string BuildUserAgentString()
    {
        if (_applicationName == null || _applicationVersion == null)
            throw new InvalidOperationException("The application name and version must be set.");

        var application = _applicationName + "/" + _applicationVersion;

        return $"{application} {_sdkName}/{_sdkVersion} {RuntimeInformation.FrameworkDescription}";
    }

    private static void ValidateUserAgentFragment(string fragment, string fragmentName)
    {
        _ = ThrowHelper.ThrowIfNullOrWhitespace(fragment, fragmentName);

        // The whole fragment may hold only letters, digits, whitespace and the characters - [ ] /
        // _ . , so "My App 1.0" passes while "App;1" throws.
        if (!Regex.IsMatch(fragment, @"^[A-Za-z0-9\-\[\]/_\.,\s]+$"))
            throw new ArgumentException("User-agent contains invalid characters. Allowed characters \"A-Z a-z 0-9 .,/-_()[] \".", fragmentName);
    }

    public static string ResolveUserAgentString(Action<UserAgentBuilder> configureUserAgent, Assembly sdkAssembly)
    {
        return ResolveUserAgentString(configureUserAgent, new AssemblyWrapper(sdkAssembly));
    }

    internal static string ResolveUserAgentString(Action<UserAgentBuilder> configureUserAgent, IAssemblyWrapper sdkAssembly)
    {
        _ = ThrowHelper.ThrowIfNull(configureUserAgent);

        var builder = new UserAgentBuilder(sdkAssembly, null);
        configureUserAgent(builder);

        return builder.BuildUserAgentString();
    }

}
