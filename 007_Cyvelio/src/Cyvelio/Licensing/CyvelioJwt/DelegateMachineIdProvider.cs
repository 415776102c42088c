namespace Cyvelio.Licensing.CyvelioJwt;

// Adapts a Func<string?> into the IMachineIdProvider the verifier
// depends on, so any source of a stable machine identity can be used.
public sealed class DelegateMachineIdProvider : IMachineIdProvider
{
    /// <summary>
    /// The delegate is called on every GetMachineId call. Its result is not cached.
    /// </summary>
    private readonly Func<string?> _get;

    public DelegateMachineIdProvider(Func<string?> get) => _get = get;

    public string? GetMachineId() => _get();
}
