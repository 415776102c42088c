using System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// Base for license consumption operation request builders.
/// </summary>
/// <typeparam name="T">The type of the implementing request builder object.</typeparam>
internal abstract class BaseRequestBuilder<T>
    where T : BaseRequestBuilder<T>
{
    private const string OPERATION_ROOT_PATH = "authz";
    private Uri? _rootUrl;
    private LicenseConsumptionResponseFormat _format;

    /// <summary>
    /// Build query parameters for the url to be built.
    /// </summary>
    /// <returns>The query parameters.</returns>
    protected abstract string BuildQueryParameters();

    /// <summary>
    /// Url for the license API.
    /// </summary>
    /// <param name="uri">The url.</param>
    /// <returns>This builder instance.</returns>
    internal T WithRootUrl(Uri uri)
    {
        _rootUrl = ThrowHelper.ThrowIfNull(uri);
        // The cast always succeeds because T is constrained to the implementing builder type
        // itself.
        return (T)this;
    }

    /// <summary>
    /// Response format for the operation.
    /// </summary>
    /// <param name="format">A <see cref="LicenseConsumptionResponseFormat" /> value.</param>
    /// <returns>This builder instance.</returns>
    internal T WithFormat(LicenseConsumptionResponseFormat format)
    {
        _format = format;
        return (T)this;
    }

    /// <summary>
    /// Validate this request builder instance.
    /// </summary>
    protected virtual void Validate()
    {
        if (_rootUrl == null)
        {
            throw new InvalidOperationException("Root URL cannot be null");
        }
    }

    /// <summary>
    /// Build the url for this instance.
    /// </summary>
    /// <returns>The url.</returns>
    internal Uri Build()
    {
        // Validation runs before the query is built, so an unset root URL fails here and not
        // inside the Uri constructor.
        Validate();
        var queryParameters = BuildQueryParameters();
        // Produces "authz/{format}?{query}", with the licensed item fragments first and the option
        // parameters after them.
        var relativePath = $"{OPERATION_ROOT_PATH}/{_format.ToApiString()}?{queryParameters}";
        // The relative path carries no leading slash, so it is appended after the last slash of
        // the root URL; a root without a trailing slash has its final segment replaced.
        return new Uri(_rootUrl!, relativePath);
    }
}
