/*
 * Wraps an authorization client that signs a user in through the default browser, checks out or
 * releases named licensed items, and keeps the signed-in authorization in the current user's
 * registry between sessions. CreateEntClient builds the client lazily, fetching the signer public
 * key first, and several public methods await it before touching EntClient; members that read
 * EntClient.Authorization directly assume a client and a sign-in already exist. Sign-in goes
 * through EnsureAuthorization, which reuses a stored, unexpired authorization before opening the
 * browser flow, and a successful sign-in is written back to the registry. checkOutDukeLicense
 * keeps one decision in _AuthorizationDecisionItem, which ExpiryDate, errorMessage and
 * ReleaseLicense then read.
 */
using Microsoft.Extensions.Logging;
using Dorsavia.Client.DefaultBrowser;
using Dorsavia.Client.DefaultBrowser.Config;
using Dorsavia.Client.EntApi;
using Dorsavia.Client.EntApi.Authz;
using ArcGIS.Desktop.Framework.Dialogs;
using Microsoft.Win32;
using System.Net.Http;
using Dorsavia.Client.Util;

namespace Cyvelio.Licensing
{
    internal class DukeLicenseManager
    {
        /// <summary>
        /// Item names sent together in one checkout request; the returned decision list is read
        /// back by the same index, so their order matters.
        /// </summary>
        private List<string> authorizedItems;
        protected EntClient EntClient { get; set; }

        /// <summary>
        /// Holds the decision for the item most recently examined by checkOutDukeLicense: the first
        /// refused item, or the last item when all are granted. It is null before any checkout and
        /// after a release call.
        /// </summary>
        public AuthorizationDecisionItem _AuthorizationDecisionItem { get; protected set; }

        /// <summary>
        /// Reads straight through the token chain, so it needs a loaded client and sign-in before
        /// use.
        /// </summary>
        public string FirstName
        {
            get { return EntClient.Authorization.AccessTokenResponse.IDTokenObject.GivenName; }
        }

        public string LastName
        {
            get { return EntClient.Authorization.AccessTokenResponse.IDTokenObject.FamilyName; }
        }

        private ILogger logger;

        private readonly string REGISTRY_KEY_STORED_AUTHORIZATION = "Software\\Cyvelio\\Dorsavia.Client";
        private readonly string REGISTRY_VALUE_STORED_AUTHORIZATION = "StoredAuthorizationString";

        /// <summary>
        /// UsePkce is on exactly when no client secret is configured, so a blank secret selects the
        /// PKCE form of the code grant. SignerKey is left unset here and filled in by
        /// CreateEntClient before this same object is handed to the client.
        /// </summary>
        private readonly DefaultBrowserAuthorizationCodeGrantConfig OAuthConfig =
            new()
            {
                AuthzUri = Properties.Settings.Default.AuthzUri,
                TokenUri = Properties.Settings.Default.TokenUri,
                UserInfoUri = Properties.Settings.Default.UserInfoUri,
                ClientID = Properties.Settings.Default.ClientID,
                ClientSecret = Properties.Settings.Default.ClientSecret,
                RedirectUri = Properties.Settings.Default.RedirectUri,
                Scope = Properties.Settings.Default.Scope,
                ShowRememberMe = Properties.Settings.Default.ShowRememberMe,
                UsePkce = string.IsNullOrEmpty(Properties.Settings.Default.ClientSecret),
                AllowInsecureCerts = Properties.Settings.Default.AllowInsecureCerts
            };

        public DukeLicenseManager(List<string> authorizedItems, ILogger logger)
        {
            this.logger = logger;
            this.authorizedItems = authorizedItems;
            // The task is started but not awaited, so EntClient may still be null when the
            // constructor returns; later calls that await CreateEntClient only build a client
            // while it is still null.
            CreateEntClient();
        }

        

        /// <summary>
        /// Awaiting CreateEntClient first lets this be the first call made on the manager.
        /// </summary>
        public async Task<bool> IsAuthorized()
        {
            await CreateEntClient();

            return EntClient.IsAuthorized();
        }

        public void ClearAuthorization()
        {
            if (EntClient != null)
                EntClient.ClearAuthorization();
        }
        /// <summary>
        /// Declared async but awaits nothing; it reports whether an ID token object is present and
        /// dereferences the authorization and token response without null checks.
        /// </summary>
        public async Task<bool> AuthSignIsValid()
        {
            return EntClient.Authorization.AccessTokenResponse.IDTokenObject != null;
        }

        /// <summary>
        /// Returns DateTime.MinValue when there is no authorization or the token response reports a
        /// non-positive lifetime. Otherwise the ID token's Expiry, taken as Unix seconds, is
        /// converted to the machine's local time.
        /// </summary>
        public DateTime AuthExpiry()
        {
            var auth = EntClient.Authorization;
            if (auth == null)
            {
                return DateTime.MinValue;
            }

            var tokenResponse = auth.AccessTokenResponse;
            if (tokenResponse == null || tokenResponse.ExpiresIn <= 0)
            {
                return DateTime.MinValue;
            }
            var tokenIssued = EntClient.Authorization.AccessTokenResponse.IDTokenObject.Expiry;
            return DateTimeOffset.FromUnixTimeSeconds(tokenIssued).LocalDateTime;
        }

        /// <summary>
        /// Compares against local time to match the conversion in AuthExpiry; DateTime.MinValue is
        /// earlier than any current time, so a missing expiry counts as expired.
        /// </summary>
        public bool AuthHasExpired()
        {
            var now = DateTime.Now;
            return AuthExpiry().CompareTo(now) < 0;
        }
        /// <summary>
        /// Exchanges the refresh token for a new token response, parses it with the signer key
        /// already in the client config, replaces the client's token response and persists it.
        /// Being async void, its completion and exceptions are not visible to callers.
        /// </summary>
        public async void RefreshAccessToken()
        {
            var refreshToken = EntClient.Authorization.AccessTokenResponse.RefreshToken;
            var accessTokenResponse = OAuthUtil.RefreshAccessToken(refreshToken, EntClient.OAuthConfig, null);

            await CryptoUtil.ReadFirstRsaPublicKey(Cyvelio.Properties.Settings.Default.SignerKey, new HttpClient());

            var result = Dorsavia.Client.Authorization.
                   AccessTokenResponse.FromJsonStringResponse(accessTokenResponse, EntClient.OAuthConfig.SignerKey);
            EntClient.Authorization.AccessTokenResponse = result;
            StoreAuthorization();
        }

        //Checking the dorsavia license server is working
        public static string heartBeatServerUrl = "https://license-server.example/authz/";
        /// <summary>
        /// One static client shared by every instance; the relative path used by
        /// CheckLicenseServerHeartBeat is resolved against this base address.
        /// </summary>
        private static HttpClient sharedHeartBeatClient = new()
        {
            BaseAddress = new Uri(heartBeatServerUrl),
        };
        /// <summary>
        /// Returns the exception message for a non-success status. Otherwise it returns "true" only
        /// when the body is exactly "false", and "false" for any other body. Failures thrown by
        /// GetAsync itself happen before the try block and reach the caller.
        /// </summary>
        public async Task<string> CheckLicenseServerHeartBeat()
        {
            using HttpResponseMessage response = await sharedHeartBeatClient.GetAsync(".txt?heartbeat");
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (Exception exception)
            {
                return exception.Message;
            }

            string result = await response.Content.ReadAsStringAsync();

            if (result == "false")
                return "true";
            return "false";
        }

        /// <summary>
        /// Builds the client once and returns the existing one on later calls. The signer key has
        /// to be set on the config before construction because the client receives that same config
        /// object.
        /// </summary>
        private async Task<EntClient> CreateEntClient()
        {
            if (EntClient == null)
            {
                var signerKey = await CryptoUtil.ReadFirstRsaPublicKey(Cyvelio.Properties.Settings.Default.SignerKey, new HttpClient());
                OAuthConfig.SignerKey = signerKey.RSAKey;
                EntClient = new EntClient
                {
                    OAuthConfig = OAuthConfig,
                };
            }
            return EntClient;
        }

        /// <summary>
        /// Drops the reference without clearing its authorization, so the next awaited
        /// CreateEntClient fetches the signer key again and builds a fresh client.
        /// </summary>
        public void DisposeClient()
        {
            if (EntClient != null)
            {
                EntClient = null;
            }
        }


        /// <summary>
        /// Clearing the in-memory authorization first leaves the choice between a stored
        /// authorization and a browser sign-in to EnsureAuthorization; only an authorized outcome
        /// is persisted.
        /// </summary>
        public async Task<bool> PerformDukeAuthzDefaultBrowser()
        {
            await CreateEntClient();

            EntClient.ClearAuthorization();
            await EnsureAuthorization();
            if (EntClient.IsAuthorized())
            {
                StoreAuthorization();
                return true;
            }
            return false;
        }

        /// <summary>
        /// new DateTime() equals DateTime.MinValue, returned when no checkout decision is held.
        /// </summary>
        public DateTime ExpiryDate
        {
            get
            {
                if (_AuthorizationDecisionItem != null)
                    return _AuthorizationDecisionItem.entitlementExpiry;

                return new DateTime();
            }
        }

        public enum CHECK_OR_CONSUME
        {
            check = 0,
            consume = 1
        };

        /// <summary>
        /// Sends all items in one request with cached consumption and a JWT response, then walks
        /// the results in item order. It returns false at the first refused item, leaving that
        /// item's decision for errorMessage; an empty item list returns true with no decision held.
        /// </summary>
        public async Task<bool> checkOutDukeLicense(CHECK_OR_CONSUME check_or_consume)
        {
            _AuthorizationDecisionItem = null;
            var responseType = ResponseType.JWT;
            var dryRun = check_or_consume.ToString() == "consume";
            var result = await EntClient.AuthzApi.CheckOrConsumeAsync(authorizedItems, dryRun, responseType, ConsumptionMode.Cache, null);

            for (var i = 0; i < authorizedItems.Count; i++)
            {
                // Assumes the result has at least as many entries as authorizedItems, matched by
                // index.
                AuthorizationDecision decision = result[i];
                AuthorizationDecisionItem authDecItem = new AuthorizationDecisionItem(authorizedItems[i], decision);
                _AuthorizationDecisionItem = authDecItem;
                if (!_AuthorizationDecisionItem.Granted)
                {
                    logger.LogTrace("Failed to checkout licensed item " + authorizedItems[i]);
                    return false;
                }
                else
                    logger.LogTrace("Checkout of licensed item " + authorizedItems[i] + " successful");
            }
            return true;
        }

        /// <summary>
        /// Loads the stored value into the client and succeeds only if that authorization has not
        /// expired. When storage is disabled in settings or no value exists, it returns false
        /// without touching the client.
        /// </summary>
        private bool UseStoredAuthorization()
        {
            bool result = false;
            if (Cyvelio.Properties.Settings.Default.StoreAuthorization)
            {
                byte[] authorizationString = ReadAuthorizationInfoFromRegistry();
                if (authorizationString != null)
                {
                    EntClient.AuthorizationSerializer.WriteAuthorization(authorizationString);
                    result = !AuthHasExpired(); //This is where we check expiry of an existing authorization
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the interactive sign-in only when no usable stored authorization exists. Closing
        /// the waiting window cancels the token so Authorize can stop; the finally block closes the
        /// window and disposes the source on success, failure or cancellation.
        /// </summary>
        private async Task EnsureAuthorization()
        {
            if (!UseStoredAuthorization())
            {
                CancellationTokenSource cancellationTokenSource = new();
                var cancellationToken = cancellationTokenSource.Token;

                AuthenticatingMessageWindow authenticatingWindow = new();
                authenticatingWindow.Closing += (a, b) =>
                {
                    // The check skips a second Cancel when the window is closed after cancellation
                    // has already been requested.
                    if (!cancellationToken.IsCancellationRequested)
                        cancellationTokenSource.Cancel();
                };

                authenticatingWindow.Show();
                try
                {
                    await EntClient.Authorize(cancellationToken);
                }
                finally
                {
                    authenticatingWindow.Close();
                    cancellationTokenSource.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns without contacting the server when no decision is held or it lacks a jti claim.
        /// Release errors are swallowed, and the held decision is cleared whenever the release call
        /// was attempted.
        /// </summary>
        public async Task ReleaseLicense()
        {
            if (_AuthorizationDecisionItem == null)
                return;

            var decision = _AuthorizationDecisionItem.AuthorizationDecision;

            if (decision["jti"] == null)
            {
                return;
            }
            var jti = (string)decision["jti"];
            try
            {
                await EntClient.AuthzApi.ReleaseLicenseAsync(jti, ResponseType.JWT);
            }
            catch (Exception)
            {

            }//It's OK
            _AuthorizationDecisionItem = null;
        }

        public string errorMessage()
        {
            if (_AuthorizationDecisionItem != null)
                return _AuthorizationDecisionItem.errorMessage;
            // Generic text used when no checkout decision exists.
            return "Login failed";
        }

        /// <summary>
        /// Prefers the Name claim; otherwise joins given and family names with one space, skipping
        /// empty parts, and falls back to "anonymous". For example, given name "Ann" with no family
        /// name yields "Welcome Ann".
        /// </summary>
        private void ShowWelcomeMessage()
        {
            string displayName = EntClient.Authorization.AccessTokenResponse.IDTokenObject.Name;
            if (string.IsNullOrEmpty((displayName)))
            {
                String? firstName, lastName;
                firstName = EntClient.Authorization.AccessTokenResponse.IDTokenObject.GivenName;
                lastName = EntClient.Authorization.AccessTokenResponse.IDTokenObject.FamilyName;
                var builder = new System.Text.StringBuilder();
                if (!string.IsNullOrEmpty(firstName))
                    builder.Append(firstName);
                if (!string.IsNullOrEmpty(lastName))
                {
                    if (builder.Length > 0)
                        builder.Append(' ');
                    builder.Append(lastName);
                }

                displayName = builder.Length == 0 ? null : builder.ToString();
            }
            displayName = displayName ?? "anonymous";
            MessageBox.Show(string.Format("Welcome {0}", displayName), "Cyvelio license status");
        }

        /// <summary>
        /// Unlike UseStoredAuthorization, this loads any stored value without an expiry check, so
        /// callers need AuthHasExpired to judge it.
        /// </summary>
        public async Task<bool> LoadStoredAuthorization()
        {
            await CreateEntClient();
            bool result = false;
            if (Cyvelio.Properties.Settings.Default.StoreAuthorization)
            {
                byte[] authorizationString = ReadAuthorizationInfoFromRegistry();
                if (authorizationString != null)
                {
                    EntClient.AuthorizationSerializer.WriteAuthorization(authorizationString);
                    result = true;
                }
            }
            return result;
        }

        private byte[] ReadAuthorizationInfoFromRegistry()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
            {
                // A missing key gives null through key?, and a value stored as a string is not a
                // byte array, so the as-cast also yields null and it counts as absent.
                return key?.GetValue(REGISTRY_VALUE_STORED_AUTHORIZATION) as byte[];
            }
        }

        /// <summary>
        /// Serializes the client's current authorization and writes it under the current user;
        /// returns false without writing when storage is disabled in settings.
        /// </summary>
        private bool StoreAuthorization()
        {
            bool result = false;
            if (Cyvelio.Properties.Settings.Default.StoreAuthorization)
            {
                StoreAuthorizationInfoToRegistry(EntClient.AuthorizationSerializer.ReadAuthorization());
                result = true;
            }
            return result;
        }

        /// <summary>
        /// The license is released while the client still holds its authorization, then the
        /// in-memory and stored authorization are cleared. Being async void, callers cannot await
        /// its completion.
        /// </summary>
        public async void ClearAuth()
        {
            await ReleaseLicense();
            ClearAuthorization();
            ClearStoredAuthorization();
        }


        public void ClearStoredAuthorization()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
            {
                // Overwrites the value with an empty string rather than deleting it; the registry
                // reader then sees a non-byte value and treats it as absent.
                key.SetValue(REGISTRY_VALUE_STORED_AUTHORIZATION, "");
            }
        }

        private void StoreAuthorizationInfoToRegistry(byte[] authorizationInfo)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
            {
                key.SetValue(REGISTRY_VALUE_STORED_AUTHORIZATION, authorizationInfo);
            }
        }

        public void ClearStoreAuthorizationInfoInRegistry()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
            {
                // Passing false means no exception is thrown when the value does not exist.
                key.DeleteValue(REGISTRY_VALUE_STORED_AUTHORIZATION, false);
            }
        }

        /// <summary>
        /// Writes a string-typed value, which ReadAuthorizationInfoFromRegistry reads back as
        /// absent because it accepts only byte arrays.
        /// </summary>
        private void StoreAuthorizationInfoToRegistry(string authorizationInfo)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_STORED_AUTHORIZATION))
            {
                key.SetValue(REGISTRY_VALUE_STORED_AUTHORIZATION, authorizationInfo);
            }
        }
    }

    #region License support classes
    public class AuthorizationDecisionItem
    {
        public string AuthorizedItem { get; set; }

        public bool Granted { get; set; }

        /// <summary>
        /// The ibe claim is parsed as Unix seconds; a missing claim gives 0, and a non-numeric
        /// value makes long.Parse throw.
        /// </summary>
        public long entitlementExpiryUnixTime
        {
            get
            {
                object value = AuthorizationDecision["ibe"];
                return (value == null) ? 0 : long.Parse(value.ToString());
            }
        }

        /// <summary>
        /// Zero maps to DateTime.MinValue; other values convert with the UTC-based DateTime
        /// property, unlike AuthExpiry which converts to local time.
        /// </summary>
        public DateTime entitlementExpiry
        {
            get
            {
                long entitlementExpiryUnixTime = this.entitlementExpiryUnixTime;
                return (entitlementExpiryUnixTime == 0)
                    ? DateTime.MinValue
                    : DateTimeOffset.FromUnixTimeSeconds(entitlementExpiryUnixTime).DateTime;
            }
        }

        /// <summary>
        /// Looks up keys built from the item name, for example item "core" reads "core_errorCode"
        /// and "core_errorMessage", and joins them as message, " : ", code; granted items give an
        /// empty string.
        /// </summary>
        public string errorMessage
        {
            get
            {
                if (!Granted)
                {
                    string errCodeProp = AuthorizedItem + "_errorCode";
                    string errorCode = (string)AuthorizationDecision[errCodeProp];
                    string errMsgProp = AuthorizedItem + "_errorMessage";
                    string errorMessage = (string)AuthorizationDecision[errMsgProp];
                    return errorMessage + " : " + errorCode;
                }
                return "";
            }
        }

        public AuthorizationDecision AuthorizationDecision { get; set; }

        public AuthorizationDecisionItem(string authorizedItem, AuthorizationDecision authorizationDecision)
        {
            AuthorizedItem = authorizedItem;
            // A missing entry for the item counts as refused; a present entry is cast to bool.
            Granted = authorizationDecision[authorizedItem] != null && (bool)authorizationDecision[authorizedItem];
            AuthorizationDecision = authorizationDecision;
        }
    }
    #endregion
}
