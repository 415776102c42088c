/*
 * Coordinates the token store with JWT validation: tokens are validated and classified before they
 * are saved, read back or removed. Reads join stored tokens with '&' for the processor and keep
 * only consume successes. Removal follows validated release responses, and expiry checks compare
 * each token with the injected clock.
 */
using Dorsavia.Core.System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Api.LicenseConsumption.TokenStore;

internal sealed class LicenseTokenRepository : ILicenseTokenRepository
{
  private readonly ILicenseTokenStore     _tokenStore;
  private readonly JwtResponseProcessor   _responseProcessor;
  private readonly IClock                 _clock;

  public LicenseTokenRepository(ILicenseTokenStore licenseTokenStore, JwtResponseProcessor responseProcessor, IClock clock)
  {
    _tokenStore         = ThrowHelper.ThrowIfNull(licenseTokenStore);
    _responseProcessor  = ThrowHelper.ThrowIfNull(responseProcessor);
    _clock              = clock;
  }

  public void Clear()
  {
    _tokenStore.Clear();
  }

  public async Task<IEnumerable<ConsumeResponse>> GetAllAsync(IEnumerable<string> licensedItemNames)
  {
    // An empty store joins to "", which Split still turns into one empty token for the reader.
    var tokens          = String.Join("&", _tokenStore.All);
    var responses       = await _responseProcessor.ProcessConsumeResultsAsync(tokens, licensedItemNames).ConfigureAwait(false);
    // Error responses are dropped here, while a token with none of the listed name claims throws
    // during enumeration.
    var successResponses = responses.Where(x => x is ConsumeResponse).Cast<ConsumeResponse>();

    return successResponses;
  }

  public async Task<IEnumerable<ConsumeResponse>> GetByLicensedItemNameAsync(string licensedItemName)
  {
    ThrowHelper.ThrowIfNullOrWhitespace(licensedItemName);

    var tokens = _tokenStore.GetByLicensedItemName(licensedItemName);
    var tokensParam     = String.Join("&", tokens);
    var validatedTokens = await _responseProcessor.ProcessConsumeResultsAsync(tokensParam, [licensedItemName]).ConfigureAwait(false);
    var successResponses = validatedTokens.Where(x => x is ConsumeResponse).Cast<ConsumeResponse>();

    return successResponses;
  }

  public async Task<IEnumerable<LicenseConsumptionApiResponse>> RemoveAsync(string releaseResponses, IEnumerable<Guid> leaseIds)
  {
    ThrowHelper.ThrowIfNullOrWhitespace(releaseResponses);
    ThrowHelper.ThrowIfEmpty(leaseIds);

    var validatedTokens = await _responseProcessor.ProcessReleaseResultsAsync(releaseResponses, leaseIds).ConfigureAwait(false);
    
    foreach (var t in validatedTokens)
    {
      // Only confirmed releases remove tokens; error responses go back to the caller with the
      // rest.
      if (t is ReleaseResponse releaseResponse)
      {
        _tokenStore.Remove(releaseResponse.LeaseId);
      }
    }

    // validatedTokens is a deferred Select, so the caller's enumeration parses the JWTs again.
    return validatedTokens;
  }

  public async Task RemoveExpiredAsync(IEnumerable<string> licensedItemNames)
  {
    var expired = (await GetAllAsync(licensedItemNames).ConfigureAwait(false))
                    .Where(t => t.Expiry < _clock.UtcNow());

    foreach (var t in expired)
    {
      _tokenStore.Remove(t.LeaseId);
    }
  }

  public async Task<LicenseConsumptionApiResponse> SaveAsync(string token, string licensedItemName)
  {
    // Only the first parsed response is considered, and the input string itself is what gets
    // stored.
    var result = (await _responseProcessor.ProcessConsumeResultsAsync(token, [licensedItemName]).ConfigureAwait(false)).FirstOrDefault();

    if (result is ConsumeResponse r)
    {
      _tokenStore.Save(r.LeaseId, r.LicensedItemName, token);
    }

    return result;
  }

  public async Task<IEnumerable<LicenseConsumptionApiResponse>> SaveAsync(string tokens, IEnumerable<string> licensedItemNames)
  {
    var result      = (await _responseProcessor.ProcessConsumeResultsAsync(tokens, licensedItemNames).ConfigureAwait(false));
    var successes   = result.Where(x => x is ConsumeResponse).Cast<ConsumeResponse>().ToArray();

    if (successes.Length > 0)
    {
      foreach (var success in successes)
      {
        // Each success is stored under its own raw JWT, unlike the single-token overload, which
        // stores the input string.
        _tokenStore.Save(success.LeaseId, success.LicensedItemName, success.RawJwt);
      }
    }
    
    return result;
  }
}
