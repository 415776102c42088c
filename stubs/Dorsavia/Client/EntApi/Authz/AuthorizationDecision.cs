// Stand-in for the older Dorsavia client SDK's licence decision (Dorsavia.Client.EntApi.Authz
// AuthorizationDecision), written from DukeLicenseManager's AuthorizationDecisionItem, which reads
// the grant, expiry, error and jti claims from it. The licence server is not here: it grants nothing.
namespace Dorsavia.Client.EntApi.Authz;

public class AuthorizationDecision
{
    /// <summary>
    /// Holds no claim, so no item is granted.
    /// </summary>
    public object this[string name] => null;
}
