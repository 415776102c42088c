// Stand-in for the Dorsavia licensing SDK's configuration builders (DorsaviaConfigurationBuilder and
// AsyncDorsaviaConfigurationBuilder); the reading and binding are done by
// Microsoft.Extensions.Configuration (.Json, .Binder).
using Microsoft.Extensions.Configuration;

namespace Dorsavia.Core.Config;

public class DorsaviaConfigurationBuilder
{
    private readonly ConfigurationBuilder _builder = new();

    /// <summary>
    /// The file must exist; a later file overrides the values of an earlier one.
    /// </summary>
    public DorsaviaConfigurationBuilder AddJsonFile(string path)
    {
        _builder.AddJsonFile(path, optional: false, reloadOnChange: false);
        return this;
    }

    public DorsaviaConfig Build()
        => _builder.Build().Get<DorsaviaConfig>()
            ?? throw new InvalidOperationException("The configuration holds no Dorsavia settings.");
}

/// <summary>
/// A configuration whose values are fetched asynchronously before binding.
/// </summary>
public class AsyncDorsaviaConfigurationBuilder
{
    private readonly Func<Task<DorsaviaConfig>> _build;

    public AsyncDorsaviaConfigurationBuilder(Func<Task<DorsaviaConfig>> build)
    {
        _build = build;
    }

    public Task<DorsaviaConfig> BuildAsync() => _build();
}
