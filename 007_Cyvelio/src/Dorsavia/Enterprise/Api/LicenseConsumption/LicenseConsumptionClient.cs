using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorsavia.Core.HardwareIdentification;
using Dorsavia.Core.Validation;
using Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// Client to issue license consumption requests, renewals, and releases.
/// </summary>
internal sealed class LicenseConsumptionClient : ILicenseConsumptionClient
{
    private readonly LicenseConsumptionApiClient _apiClient;
    private readonly ILicenseTokenRepository _licenseTokenRepository;
    private readonly IHardwareIdGenerator? _hardwareIdGenerator;

    /// <summary>
    /// Construct a new <see cref="LicenseConsumptionClient" /> instance.
    /// </summary>
    /// <param name="apiClient">An API client for making API requests.</param>
    /// <param name="licenseTokenRepository">Repository for used license tokens.</param>
    /// <param name="hardwareIdGenerator">Optional hardware ID generator, if set and <see cref="ClientDeviceDetails.HardwareId" /> is not set, the generated hardware ID is sent with the request.</param>
    /// <exception cref="ArgumentNullException">If apiClient or <paramref name="licenseTokenRepository" /> is null.</exception>
    public LicenseConsumptionClient(LicenseConsumptionApiClient apiClient, ILicenseTokenRepository licenseTokenRepository, IHardwareIdGenerator? hardwareIdGenerator)
    {
        _apiClient = ThrowHelper.ThrowIfNull(apiClient);
        _licenseTokenRepository = ThrowHelper.ThrowIfNull(licenseTokenRepository);
        _hardwareIdGenerator = hardwareIdGenerator;
    }

    /// <summary>
    /// Checkout license(s) for one or more licensed item(s).
    /// </summary>
    /// <param name="licenseConsumptionArguments">Parameters for license checkout.</param>
    /// <param name="licenseConsumptionOptions">Options for license consumption requests.</param>
    /// <returns>A task to await, result is a list of success and/or error responses.</returns>
    public Task<IEnumerable<LicenseConsumptionApiResponse>> CheckoutLicensesAsync(
        IEnumerable<LicenseConsumptionArguments> licenseConsumptionArguments,
        LicenseConsumptionOptions licenseConsumptionOptions
    )
    {
        return DoCheckoutLicensesAsync(
            licenseConsumptionArguments,
            licenseConsumptionOptions,
            new(),
            x => x.ValidateForConsumption()
        );
    }

    /// <summary>
    /// Checkout license(s) for one or more licensed item(s).
    /// </summary>
    /// <param name="licenseConsumptionArguments">Parameters for license checkout.</param>
    /// <param name="licenseConsumptionOptions">Options for license consumption requests.</param>
    /// <param name="clientDeviceDetails">Device and application instance details.</param>
    /// <returns>A task to await, result is a list of success and/or error responses.</returns>
    public Task<IEnumerable<LicenseConsumptionApiResponse>> CheckoutLicensesAsync(
        IEnumerable<LicenseConsumptionArguments> licenseConsumptionArguments,
        LicenseConsumptionOptions licenseConsumptionOptions,
        ClientDeviceDetails clientDeviceDetails
    )
    {
        return DoCheckoutLicensesAsync(
            licenseConsumptionArguments,
            licenseConsumptionOptions,
            clientDeviceDetails,
            x => x.ValidateForConsumption()
        );
    }

    /// <summary>
    /// Release a set of leases.
    /// </summary>
    /// <param name="leaseIds">IDs of leases to release.</param>
    /// <returns>A task to await, result is a list of success and/or error responses.</returns>
    public async Task<IEnumerable<LicenseConsumptionApiResponse>> ReleaseLicencesAsync(IEnumerable<Guid> leaseIds)
    {
        ThrowHelper.ThrowIfNull(leaseIds);
        // Null and empty lists are rejected before any request is sent.
        ThrowHelper.ThrowIfEmpty(leaseIds);

        var response = await _apiClient.ReleaseLeasesAsync(leaseIds).ConfigureAwait(false);
        // Local tokens are removed only after the service call succeeds; a failed call throws
        // earlier and leaves them stored.
        return await _licenseTokenRepository.RemoveAsync(response, leaseIds).ConfigureAwait(false);
    }

    /// <summary>
    /// Checkout license(s) for one or more licensed item(s).
    /// </summary>
    /// <param name="licenseConsumptionArguments">Parameters for license checkout.</param>
    /// <param name="licenseRenewalOptions">Options for license renewal requests.</param>
    /// <returns>A task to await, result is a list of success and/or error responses.</returns>
    /// <exception cref="ArgumentNullException">If licenseConsumptionArguments or licenseRenewalOptions is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">If <paramref name="licenseConsumptionArguments"/> is either empty.</exception>
    public Task<IEnumerable<LicenseConsumptionApiResponse>> RenewLicensesAsync(
        IEnumerable<LicenseConsumptionArguments> licenseConsumptionArguments,
        LicenseRenewalOptions licenseRenewalOptions
    )
    {
        return DoCheckoutLicensesAsync(
            licenseConsumptionArguments,
            licenseRenewalOptions,
            new(),
            (x) => x.ValidateForRenew(licenseRenewalOptions.LeaseId)
        );
    }

    /// <summary>
    /// Checkout license(s) for one or more licensed item(s).
    /// </summary>
    /// <param name="licenseConsumptionArguments">Parameters for license checkout.</param>
    /// <param name="licenseRenewalOptions">Options for license renewal requests.</param>
    /// <param name="clientDeviceDetails">Device and application instance details.</param>
    /// <returns>A task to await, result is a list of success and/or error responses.</returns>
    /// <exception cref="ArgumentNullException">If licenseConsumptionArguments or licenseRenewalOptions is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">If <paramref name="licenseConsumptionArguments"/> is either empty.</exception>
    public Task<IEnumerable<LicenseConsumptionApiResponse>> RenewLicensesAsync(
        IEnumerable<LicenseConsumptionArguments> licenseConsumptionArguments,
        LicenseRenewalOptions licenseRenewalOptions,
        ClientDeviceDetails clientDeviceDetails
    )
    {
        return DoCheckoutLicensesAsync(
            licenseConsumptionArguments,
            licenseRenewalOptions,
            clientDeviceDetails,
            (x) => x.ValidateForRenew(licenseRenewalOptions.LeaseId)
        );
    }

    private async Task<IEnumerable<LicenseConsumptionApiResponse>> DoCheckoutLicensesAsync(
        IEnumerable<LicenseConsumptionArguments> licenseConsumptionArguments,
        LicenseConsumptionOptions licenseConsumptionOptions,
        ClientDeviceDetails clientDeviceDetails,
        Func<LicenseConsumptionArguments, Exception?> validationPredicate)
    {
        // Validate arguments
        ThrowHelper.ThrowIfNull(licenseConsumptionArguments);
        // ThrowIfEmpty enumerates the sequence, and later steps enumerate it again, so a one-shot
        // enumerable would end up empty.
        ThrowHelper.ThrowIfEmpty(licenseConsumptionArguments);
        ThrowHelper.ThrowIfNull(licenseConsumptionOptions);
        ThrowHelper.ThrowIfNull(clientDeviceDetails);

        // Every item is validated and all failures are gathered into one AggregateException, so no
        // request is sent if any item fails.
        var exceptions = licenseConsumptionArguments.Select(x => validationPredicate(x)).Where(x => (x != null)).Select(x => x!).ToArray();
        if (exceptions.Length > 0)
        {
            throw new AggregateException("One or more licenseConsumptionArguments are invalid.", exceptions);
        }

        // Try to supply hardware ID
        string? generated = null;
        // A hardware id is generated only when the caller gave none; the generated id is written
        // back into the caller's details object.
        if (clientDeviceDetails.HardwareId == null && _hardwareIdGenerator != null)
        {
            generated = await _hardwareIdGenerator.GenerateAsync().ConfigureAwait(false);
            // A null result is skipped because the HardwareId setter throws on null or whitespace.
            if (generated != null)
            {
                clientDeviceDetails.HardwareId = generated;
            }
        }

        // Make request
        var resultJwt = await _apiClient
            .ConsumeLicensesAsync(
                licenseConsumptionArguments,
                licenseConsumptionOptions,
                clientDeviceDetails
            ).ConfigureAwait(false);

        // Save result
        var licensedItemNames = licenseConsumptionArguments.Select(x => x.LicensedItemName);
        // The repository splits the returned token into per-item success and error responses using
        // the item names in request order.
        return await _licenseTokenRepository
            .SaveAsync(resultJwt, licensedItemNames).ConfigureAwait(false);
    }
}
