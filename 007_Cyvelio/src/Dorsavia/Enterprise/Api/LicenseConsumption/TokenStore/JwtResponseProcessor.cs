/*
 * Turns an '&'-joined string of JWTs into typed responses. Each part is validated through the
 * reader, then classified: a claim ending in _errorCode makes an error response. Otherwise the
 * token must carry a claim named after one of the expected lease ids or licensed item names, or an
 * ArgumentException follows. Both process methods share this path and differ only in the success
 * parser.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Dorsavia.Core.Jwt;
using Dorsavia.Enterprise.Api.Exceptions;

namespace Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;

internal sealed class JwtResponseProcessor
{
  private readonly IJwtReader _jwtReader;

  internal JwtResponseProcessor(IJwtReader jwtReader)
  {
    _jwtReader = jwtReader;
  }

  private async Task<JsonWebToken[]> ParseJwtsAsync(string tokens)
  {
    // Splitting "a&b" yields two tokens validated concurrently. Task.WhenAll keeps input order,
    // and the await rethrows if any validation fails.
    return await Task.WhenAll(tokens.Split('&').Select(async x => await _jwtReader.GetValidatedJsonWebTokenAsync(x).ConfigureAwait(false))).ConfigureAwait(false);
  }

  internal async Task<IEnumerable<LicenseConsumptionApiResponse>> ProcessReleaseResultsAsync(string tokens, IEnumerable<Guid> leaseIds)
  {
    var rawJwts = await ParseJwtsAsync(tokens).ConfigureAwait(false);

    // Select is deferred, so classification errors surface only when the caller enumerates, and
    // enumerating twice classifies twice.
    return rawJwts.Select(x =>
      {
        var maybeError = ParseAsError(x);

        return maybeError ?? (LicenseConsumptionApiResponse)ParseReleaseAsSuccess(x, leaseIds);
      }
    );
  }
  internal async Task<IEnumerable<LicenseConsumptionApiResponse>> ProcessConsumeResultsAsync(string tokens, IEnumerable<string> licensedItemNames)
  {
    var rawJwts = await ParseJwtsAsync(tokens).ConfigureAwait(false);

    return rawJwts.Select(x =>
      {
        var maybeError = ParseAsError(x);

        return maybeError ?? (LicenseConsumptionApiResponse)ParseConsumeAsSuccess(x, licensedItemNames);
      }
    );
  }

  private static Dictionary<string, string> ClaimsAsDictionary(JsonWebToken token)
  {
    // ToDictionary throws if two claims share a type.
    return token.Claims.ToDictionary(k => k.Type, v => v.Value);
  }

  private static ErrorResponse? ParseAsError(JsonWebToken token)
  {
    var error         = token.Claims.FirstOrDefault(x => x.Type.EndsWith("_errorCode", StringComparison.InvariantCulture));

    if (error == null)
    {
      return null;
    }

    // Strips the suffix, so the claim type "seat_errorCode" gives "seat".
    var errorClaim    = error.Type[..^"_errorCode".Length];
    var response      = new ErrorResponse(token.EncodedToken, errorClaim, ClaimsAsDictionary(token));

    return response;
  }

  private static ReleaseResponse ParseReleaseAsSuccess(JsonWebToken token, IEnumerable<Guid> leaseIds)
  {
    var leasesAsStrings = leaseIds.Select(x => x.ToString());
    // The first claim whose type equals an expected id wins. Ids are compared as the lowercase
    // hyphenated strings Guid.ToString produces.
    var leaseClaim      = token.Claims.FirstOrDefault(x => leasesAsStrings.Contains(x.Type))?.Type;
    
    if (leaseClaim != null)
    {
      return new(token.EncodedToken, leaseClaim, ClaimsAsDictionary(token));
    }

    throw new ArgumentException("Could not find lease id as claim", nameof(token));
  }

  private static ConsumeResponse ParseConsumeAsSuccess(JsonWebToken token, IEnumerable<string> licensedItemNames)
  {
    var consumedLicensedItemClaim = token.Claims.FirstOrDefault(x => licensedItemNames.Contains(x.Type))?.Type;

    if (consumedLicensedItemClaim != null)
    {
      return new(token.EncodedToken, consumedLicensedItemClaim, ClaimsAsDictionary(token));
    }

    throw new ArgumentException("Could not find licensed item name as claim", nameof(token));
  }
}
