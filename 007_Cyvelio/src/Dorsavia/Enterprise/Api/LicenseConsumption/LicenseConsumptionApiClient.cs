using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Dorsavia.Core.Exceptions;
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// An API client for the License Consumption API.
/// </summary>
internal sealed class LicenseConsumptionApiClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _httpClientName;
    private readonly Uri _rootUrl;

    /// <summary>
    /// Construct a new <see cref="LicenseConsumptionApiClient" /> instance.
    /// </summary>
    /// <param name="rootUrl">The API root URL.</param>
    /// <param name="httpClientFactory">Factory for creating instances of <see cref="HttpClient" />.</param>
    /// <param name="httpClientName">The name of the HTTP client to use, use <see cref="HttpClient" />.DefaultRequestOptionsKey to use the default name.</param>
    /// <exception cref="ArgumentNullException">If rootUrl is null.</exception>
    public LicenseConsumptionApiClient(Uri rootUrl, IHttpClientFactory httpClientFactory, string httpClientName)
    {
        // The client name is not validated, while the factory and root URL must be non-null.
        _httpClientFactory = ThrowHelper.ThrowIfNull(httpClientFactory);
        _httpClientName = httpClientName;
        _rootUrl = ThrowHelper.ThrowIfNull(rootUrl);
    }

    /// <summary>
    /// Make an API request to the server.
    /// </summary>
    /// <param name="apiRequestUri">The URI of the operation with all parameters appended as a query.</param>
    /// <returns>A task to await, result is the response body content.</returns>
    private async Task<string> MakeApiRequestAsync(Uri apiRequestUri)
    {
        // A null client name falls back to the empty name, which the factory resolves to its
        // default client configuration.
        var client = _httpClientFactory.CreateClient(_httpClientName ?? string.Empty);
        // GET carries the whole operation in the query, so the URL length grows with the number of
        // licensed items.
        var response = await client.GetAsync(apiRequestUri).ConfigureAwait(false);
        // Only 2xx bodies are returned; any other status turns into a thrown exception that is
        // built from the response.
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        throw await ExceptionFactory.CreateAsync(response).ConfigureAwait(false);
    }

    /// <summary>
    /// Consume license for a licensed item.
    /// </summary>
    /// <param name="licenseConsumptionArguments">Licensed items to request.</param>
    /// <param name="licenseConsumptionOptions">Additional options for the license consumption request.</param>
    /// <param name="clientDeviceDetails">Client device details.</param>
    /// <returns>A task to await, result is the body of the response received.</returns>
    internal Task<string> ConsumeLicensesAsync(
        IEnumerable<LicenseConsumptionArguments> licenseConsumptionArguments,
        LicenseConsumptionOptions licenseConsumptionOptions,
        ClientDeviceDetails clientDeviceDetails
    )
    {
        var uri = new ConsumeRequestBuilder()
            .WithRootUrl(_rootUrl)
            .WithLicenseConsumptionArguments(licenseConsumptionArguments)
            .WithConsumptionOptions(licenseConsumptionOptions)
            .WithClientDeviceDetails(clientDeviceDetails)
            .Build();

        return MakeApiRequestAsync(uri);
    }

    /// <summary>
    /// Release one or more leases.
    /// </summary>
    /// <param name="leaseIds">IDs of leases to release.</param>
    /// <returns>A task to await, result is the body of the response received.</returns>
    internal Task<string> ReleaseLeasesAsync(IEnumerable<Guid> leaseIds)
    {
        var uri = new ReleaseRequestBuilder()
            .WithRootUrl(_rootUrl)
            .WithLeaseIds(leaseIds)
            .Build();

        return MakeApiRequestAsync(uri);
    }
}
