/*
 * Holds the device authorization reply in the library's own type. It copies fields from the Duende
 * response and parses the verification addresses into Uri objects. A second constructor builds a
 * reply with no device code; when asked, it carries only a canceled error, so callers can report
 * cancellation in the same shape.
 */
using System;
using DuendeDeviceAuthorizationReponse = Duende.IdentityModel.Client.DeviceAuthorizationResponse;

namespace Dorsavia.Core.Auth.DeviceFlow;

public class DeviceAuthorizationResponse
{
    public string DeviceCode { get; }
    public string UserCode { get; }
    public Uri VerificationUri { get; }
    public Uri VerificationUriComplete { get; }
    public int? ExpiresIn { get; }
    public int Interval { get; }

    public string Error { get; }
    public string ErrorDescription { get; }

    internal DeviceAuthorizationResponse(DuendeDeviceAuthorizationReponse deviceAuthorizationReponse)
    {
        DeviceCode = deviceAuthorizationReponse.DeviceCode;
        UserCode = deviceAuthorizationReponse.UserCode;
        // A blank or missing address leaves the Uri null instead of letting the Uri constructor
        // throw.
        if (!string.IsNullOrEmpty(deviceAuthorizationReponse.VerificationUri))
        {
            VerificationUri = new(deviceAuthorizationReponse.VerificationUri);
        }
        if (!string.IsNullOrEmpty(deviceAuthorizationReponse.VerificationUriComplete))
        {
            VerificationUriComplete = new(deviceAuthorizationReponse.VerificationUriComplete);
        }
        ExpiresIn = deviceAuthorizationReponse.ExpiresIn;
        Interval = deviceAuthorizationReponse.Interval;
        Error = deviceAuthorizationReponse.Error;
        ErrorDescription = deviceAuthorizationReponse.ErrorDescription;
    }

    internal DeviceAuthorizationResponse(bool isCancelled)
    {
        if (isCancelled)
        {
            Error = "canceled";
            ErrorDescription = "Authorization canceled.";
        }
    }
}
