namespace Cyvelio.Licensing.CyvelioJwt
{
    /// <summary>
    /// Provides a machine identifier.
    /// </summary>
    public interface IMachineIdProvider
    {
        /// <summary>
        /// Gets the machine identifier.
        /// </summary>
        string GetMachineId();
    }
}
