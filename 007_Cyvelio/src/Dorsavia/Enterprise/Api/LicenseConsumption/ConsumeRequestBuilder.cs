using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// Builder for borrow license operation requests.
/// </summary>
internal sealed class ConsumeRequestBuilder : BaseRequestBuilder<ConsumeRequestBuilder>
{
    private readonly Dictionary<string, string> _queryParameters = new();
    private IEnumerable<LicenseConsumptionArguments> _licenseConsumptionArguments = Array.Empty<LicenseConsumptionArguments>();
    private Guid? _leaseId;
    private LicenseSelector? _licenseSelector;

    /// <summary>
    /// Add license consumption arguments to the request.
    /// </summary>
    /// <param name="licenseConsumptionArguments">A set of license consumption arguments to add.</param>
    /// <returns>This builder instance.</returns>
    internal ConsumeRequestBuilder WithLicenseConsumptionArguments(IEnumerable<LicenseConsumptionArguments> licenseConsumptionArguments)
    {
        // Arguments accumulate across calls instead of replacing each other, and the sequence is
        // enumerated lazily when the URL is built.
        _licenseConsumptionArguments = _licenseConsumptionArguments.Concat(licenseConsumptionArguments);
        return this;
    }

    /// <summary>
    /// Perform the license consumption?
    /// </summary>
    /// <param name="doConsume">True to perform the license consumptions, false only to verify that licenses are available.</param>
    /// <returns>This builder instance.</returns>
    internal ConsumeRequestBuilder WithConsume(bool doConsume = true)
    {
        // The old entry is removed first so that passing true leaves the parameter out and the
        // service default applies; only false is ever sent.
        _queryParameters.Remove("doConsume");
        if (!doConsume)
        {
            _queryParameters["doConsume"] = "false";
        }

        return this;
    }

    /// <summary>
    /// License consumption mode.
    /// </summary>
    /// <param name="licenseConsumptionMode">A <see cref="LicenseConsumptionMode" /> value.</param>
    /// <returns>This builder instance.</returns>
    internal ConsumeRequestBuilder WithConsumptionMode(LicenseConsumptionMode licenseConsumptionMode)
    {
        // Only Checkout is written to the query; every other mode leaves the parameter out.
        _queryParameters.Remove("consumptionMode");
        if (licenseConsumptionMode == LicenseConsumptionMode.Checkout)
        {
            _queryParameters["consumptionMode"] = "checkout";
        }

        return this;
    }

    /// <summary>
    /// How long the license consumptions should be valid.
    /// </summary>
    /// <param name="consumeDuration">Duration of license consumptions, or null to use system defaults.</param>
    /// <returns>This builder instance.</returns>
    /// <exception cref="InvalidOperationException">If consumptionCount has been set.</exception>
    /// <exception cref="ArgumentOutOfRangeException">If the consumeDuration is less than 1 millisecond (or 0).</exception>
    internal ConsumeRequestBuilder WithConsumeDuration(TimeSpan? consumeDuration)
    {
        _queryParameters.Remove("consumeDuration");
        if (consumeDuration != null)
        {
            // Count and duration exclude each other, so whichever is set second throws; clear the
            // first with null before switching.
            if (_queryParameters.ContainsKey("consumeCount"))
            {
                throw new InvalidOperationException("consumeCount and consumeDuration should not be used together");
            }

            var durationMilliSeconds = consumeDuration.Value.TotalMilliseconds;
            // Sub-millisecond durations are rejected because "F0" would round them to a duration
            // of "0" or "1".
            if (durationMilliSeconds < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(consumeDuration), $"Consume duration must be a positive number of milliseconds");
            }

            // Whole milliseconds with invariant formatting, so 90 seconds is sent as "90000"
            // regardless of culture.
            _queryParameters["consumeDuration"] = $"{durationMilliSeconds.ToString("F0", CultureInfo.InvariantCulture)}";
        }

        return this;
    }

    /// <summary>
    /// Device or container identifier and a human-readable name for it.
    /// </summary>
    /// <param name="hardwareId">An identifier for the physical device or containerized environment from where the license consumption is requested.</param>
    /// <param name="hardwareName">A human readable name for the device or container environment.</param>
    /// <returns>This builder instance.</returns>
    internal ConsumeRequestBuilder WithHardwareId(string? hardwareId, string? hardwareName = null)
    {
        // A blank id leaves any earlier hw value in place; hardwareName alone is never sent.
        if (!string.IsNullOrWhiteSpace(hardwareId))
        {
            // With id "abc" and name "Lab PC" the value becomes "abc;name=Lab PC", and it is
            // written without URL encoding.
            var hw = string.IsNullOrWhiteSpace(hardwareName)
                ? hardwareId
                : $"{hardwareId};name={hardwareName}";
            _queryParameters["hw"] = hw;
        }

        return this;
    }

    /// <summary>
    /// How many times the license consumptions should work.
    /// </summary>
    /// <param name="consumeCount">How many successful use conditions to allow for the license consumptions, or null to use system defaults.</param>
    /// <returns>This builder instance.</returns>
    /// <exception cref="InvalidOperationException">If consumptionDuration has been set.</exception>
    internal ConsumeRequestBuilder WithConsumeCount(long? consumeCount)
    {
        _queryParameters.Remove("consumeCount");
        if (consumeCount != null)
        {
            ThrowHelper.ThrowIfNegativeOrZero(consumeCount.Value);
            if (_queryParameters.ContainsKey("consumeDuration"))
            {
                throw new InvalidOperationException("consumeDuration and consumeCount should not be used together");
            }

            _queryParameters["consumeCount"] = consumeCount.Value.ToString(CultureInfo.InvariantCulture);
        }

        return this;
    }

    /// <summary>
    /// Client host process details.
    /// </summary>
    /// <param name="processId">OS process identifier of the license in use host process. ProcessId and processName may be null, empty, or whitespace.</param>
    /// <param name="processName">Human readable name for the license in use host process.</param>
    /// <returns>This builder instance.</returns>
    internal ConsumeRequestBuilder WithProcess(long? processId, string? processName = null)
    {
        if (processId != null)
        {
            // A name may be absent, but one that is given must not be empty or whitespace.
            if (processName != null)
            {
                ThrowHelper.ThrowIfNullOrWhitespace(processName);
            }

            var processFragment = processName == null
                ? string.Empty
                : $";name={processName}";
            // Process id 42 with name "app" gives "42;name=app"; the name is dropped when no id is
            // given.
            _queryParameters["process"] = $"{processId}{processFragment}";
        }

        return this;
    }

    /// <summary>
    /// Version of the client application.
    /// </summary>
    /// <param name="version">The version string. Null, empty, or whitespace to exclude from request. MainVersion.MinorVersion[.PatchVersion]</param>
    /// <returns>This builder instance.</returns>
    internal ConsumeRequestBuilder WithVersion(Version? version)
    {
        if (version != null)
        {
            _queryParameters["version"] = version.ToString();
        }

        return this;
    }

    /// <summary>
    /// Define a selector for which license is to be requested from possibly multiple choices.
    /// </summary>
    /// <param name="licenseSelector">The license selector.</param>
    private void WithLicenseSelector(LicenseSelector? licenseSelector)
    {
        _licenseSelector = licenseSelector;
        if (licenseSelector != null)
        {
            // A null selector leaves earlier selector parameters untouched.
            var parameter = licenseSelector.Parameter();
            // All selector parameter names are cleared first, so at most one selector kind ever
            // appears in the query.
            foreach (var n in LicenseSelector.ParameterNames)
            {
                _queryParameters.Remove(n);
            }

            _queryParameters[parameter.Key] = parameter.Value;
        }
    }

    /// <summary>
    /// Client device details.
    /// </summary>
    /// <param name="clientDeviceDetails">Client device details.</param>
    /// <returns>This builder instance.</returns>
    internal ConsumeRequestBuilder WithClientDeviceDetails(ClientDeviceDetails clientDeviceDetails)
    {
        ThrowHelper.ThrowIfNull(clientDeviceDetails);
        WithHardwareId(clientDeviceDetails.HardwareId, clientDeviceDetails.HardwareName);
        WithProcess(clientDeviceDetails.ProcessId, clientDeviceDetails.ProcessName);
        WithVersion(clientDeviceDetails.Version);
        return this;
    }

    /// <summary>
    /// Set consumption options.
    /// </summary>
    /// <param name="licenseConsumptionOptions">The options.</param>
    /// <returns>This builder instance.</returns>
    internal ConsumeRequestBuilder WithConsumptionOptions(LicenseConsumptionOptions licenseConsumptionOptions)
    {
        WithConsume(licenseConsumptionOptions.Consume);
        WithConsumptionMode(licenseConsumptionOptions.ConsumptionMode);
        WithConsumeCount(licenseConsumptionOptions.ConsumeCount);
        WithConsumeDuration(licenseConsumptionOptions.ConsumeDuration);
        // Only renewal options carry a lease id, and it is applied before the selector is set.
        if (licenseConsumptionOptions is LicenseRenewalOptions lro)
        {
            WithLeaseId(lro.LeaseId);
        }

        WithLicenseSelector(licenseConsumptionOptions.LicenseSelector);
        return this;
    }

    /// <summary>
    /// Specify renewable lease ID.
    /// </summary>
    /// <param name="leaseId">The lease ID.</param>
    internal ConsumeRequestBuilder WithLeaseId(Guid leaseId)
    {
        // An empty Guid is rejected because the service could not match it to any lease.
        if (leaseId == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(leaseId), $"Lease id cannot be empty");
        }

        _leaseId = leaseId;
        _queryParameters.Remove("leaseId");
        // The stored _leaseId also lets item fragments omit a lease id equal to this top-level
        // one.
        _queryParameters["leaseId"] = leaseId.ToString();
        return this;
    }

    /// <summary>
    /// Specify renewable lease ID.
    /// </summary>
    /// <param name="leaseId">The lease ID.</param>
    private void WithLeaseId(Guid? leaseId)
    {
        if (leaseId != null)
        {
            WithLeaseId(leaseId.Value);
        }
    }

    protected override void Validate()
    {
        base.Validate();
        // Any() enumerates the accumulated arguments; an empty request is refused before a URL is
        // formed.
        if (!_licenseConsumptionArguments.Any())
        {
            throw new InvalidOperationException($"At least one licensed item must be requested");
        }
    }

    protected override string BuildQueryParameters()
    {
        // Selector values are passed to each item so that per-item ids equal to them are not
        // repeated in the item fragment.
        Guid? entitlementId = default;
        Guid? licenseId = default;
        Guid? ownerUserId = default;
        Guid? ownerOrganizationId = default;
        if (_licenseSelector != null)
        {
            (entitlementId, licenseId, ownerOrganizationId, ownerUserId) = _licenseSelector.SelectorValues();
        }

        // Each item becomes a "name=..." fragment, and the items are joined with "&".
        var licensedItemsFragment = string.Join("&", _licenseConsumptionArguments.Select(
            x => x.ToLicensedItemFragment(ownerOrganizationId, ownerUserId, entitlementId, licenseId, _leaseId)
        ));
        var queryFragment = string.Join("&", _queryParameters.Select(x => x.Key + "=" + x.Value));
        // The separating "&" is added only when option parameters exist, so no trailing "&" is
        // produced.
        if (!string.IsNullOrEmpty(queryFragment))
        {
            licensedItemsFragment = licensedItemsFragment + "&";
        }

        return licensedItemsFragment + queryFragment;
    }
}
