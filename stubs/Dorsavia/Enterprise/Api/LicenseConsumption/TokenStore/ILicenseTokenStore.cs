// Stand-in for the Dorsavia licensing SDK's licence token contracts
// (Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore ILicenseTokenStore, ILicenseTokenRepository),
// implemented by the stores and the repository beside them in 007_Cyvelio/src/Dorsavia.
namespace Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;

public interface ILicenseTokenStore : IDisposable
{
    IEnumerable<string> All { get; }
    IEnumerable<string> GetByLicensedItemName(string licensedItemName);
    void Save(Guid leaseId, string licensedItemName, string licenseToken);
    void Remove(Guid leaseId);
    void Clear();
}

public interface ILicenseTokenRepository
{
    /// <summary>
    /// Validates the signed checkout reply, stores each granted lease and returns one response per item.
    /// </summary>
    Task<IEnumerable<LicenseConsumptionApiResponse>> SaveAsync(string tokens, IEnumerable<string> licensedItemNames);

    /// <summary>
    /// Validates the signed release reply and forgets each released lease.
    /// </summary>
    Task<IEnumerable<LicenseConsumptionApiResponse>> RemoveAsync(string releaseResponses, IEnumerable<Guid> leaseIds);
}
