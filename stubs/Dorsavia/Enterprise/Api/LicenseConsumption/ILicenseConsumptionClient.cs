// Stand-in for the Dorsavia licensing SDK's licence consumption contract and option values
// (Dorsavia.Enterprise.Api.LicenseConsumption ILicenseConsumptionClient, LicenseConsumptionMode,
// LicenseConsumptionResponseFormat), written from LicenseConsumptionClient and the request builders
// in 007_Cyvelio/src/Dorsavia/Enterprise/Api/LicenseConsumption.
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public interface ILicenseConsumptionClient
{
    Task<IEnumerable<LicenseConsumptionApiResponse>> CheckoutLicensesAsync(
        IEnumerable<LicenseConsumptionArguments> licenseConsumptionArguments,
        LicenseConsumptionOptions licenseConsumptionOptions);

    Task<IEnumerable<LicenseConsumptionApiResponse>> ReleaseLicencesAsync(IEnumerable<Guid> leaseIds);
}

/// <summary>
/// How a lease is taken. The default leaves the mode to the service; only Checkout is sent.
/// </summary>
public enum LicenseConsumptionMode
{
    Default,
    Checkout,
}

/// <summary>
/// Reply format of a licence operation. The request builders never set it, so the default is the
/// signed JWT form that JwtResponseProcessor reads.
/// </summary>
public enum LicenseConsumptionResponseFormat
{
    JsonWebToken,
    Json,
    Text,
}
