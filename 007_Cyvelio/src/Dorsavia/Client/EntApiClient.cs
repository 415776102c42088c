/*
 * Extends the OAuth-configured base client so each read of AuthzApi stamps the current ComputerId
 * onto the API object it returns.
 */
using Dorsavia.Client.Config;
using Dorsavia.Client.EntApi.Authz;

namespace Dorsavia.Client;

public class EntApiClient : BaseClient<OAuthConfig>
{
    public string ComputerId { get; set; }

    public new AuthzApi AuthzApi
    {
        get
        {
            var api = base.AuthzApi;
            api.ComputerId = ComputerId;
            return api;
        }
    }
}
