using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

namespace Cyvelio.Licensing
{
    /// <summary>
    /// License manager that uses locally stored JWT tokens with embedded RSA signature verification.
    /// </summary>
    internal class JwtLicenseManager
    {
        private readonly ILogger _logger;
        private const string PublicKeyResourceName = "Cyvelio.Licensing.CyvelioJwt.cyvelio-public.pem";
        private const string ValidIssuer = "cyvelio-license-generator";
        private const string ValidAudience = "cyvelio-groundmodel";

        private JwtValidationResult? _lastValidationResult;

        /// <summary>
        /// Gets the expiry date from the last validated token.
        /// </summary>
        public DateTime ExpiryDate => _lastValidationResult?.ExpiryDate ?? DateTime.MinValue;

        /// <summary>
        /// Gets the client name from the last validated token.
        /// </summary>
        public string? ClientName => _lastValidationResult?.ClientName;

        /// <summary>
        /// Gets or sets the path to the JWT token file.
        /// </summary>
        public string? TokenFilePath { get; set; }

        public JwtLicenseManager(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Checks if a JWT token file path is configured.
        /// </summary>
        /// <returns>True if a token path is configured.</returns>
        public bool HasConfiguredToken()
        {
            return !string.IsNullOrEmpty(TokenFilePath);
        }

        /// <summary>
        /// Validates the JWT token and extracts license information.
        /// </summary>
        /// <returns>Validation result containing IsValid status, expiry date, and client name.</returns>
        public async Task<JwtValidationResult> ValidateTokenAsync()
        {
            // Cleared first, so ExpiryDate and ClientName report nothing after any failed
            // validation.
            _lastValidationResult = null;

            if (string.IsNullOrEmpty(TokenFilePath))
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "No JWT token file path configured"
                };
            }

            if (!File.Exists(TokenFilePath))
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"License token file not found: {TokenFilePath}"
                };
            }

            string token;
            try
            {
                token = File.ReadAllText(TokenFilePath);
                // Trimmed so that a trailing newline in the file does not count as part of the
                // signature.
                token = token.Trim();
            }
            catch (Exception ex)
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"Failed to read license token file: {ex.Message}"
                };
            }

            if (string.IsNullOrEmpty(token))
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "License token file is empty"
                };
            }

            // Validate JWT format (should have 3 parts: header.payload.signature)
            var parts = token.Split('.');
            // A quick check before key loading: a compact JWS has exactly two dots, so a token in
            // any other form is rejected early.
            if (parts.Length != 3)
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Invalid license token format"
                };
            }

            try
            {
                // Load embedded public key
                var publicKeyPem = LoadEmbeddedPublicKey();
                if (string.IsNullOrEmpty(publicKeyPem))
                {
                    return new JwtValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "Failed to load public key for license verification"
                    };
                }

                // Create RSA key from PEM
                var rsa = RSA.Create();
                rsa.ImportFromPem(publicKeyPem);
                var securityKey = new RsaSecurityKey(rsa);

                // Configure validation parameters
                var validationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = ValidIssuer,
                    ValidateAudience = true,
                    ValidAudience = ValidAudience,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = securityKey,
                    ClockSkew = TimeSpan.FromMinutes(5)
                };

                // Use JsonWebTokenHandler for .NET 8
                var tokenHandler = new JsonWebTokenHandler();
                var validationResult = await tokenHandler.ValidateTokenAsync(token, validationParameters);

                if (!validationResult.IsValid)
                {
                    return HandleValidationFailure(validationResult);
                }

                var jsonToken = validationResult.SecurityToken as JsonWebToken;
                if (jsonToken == null)
                {
                    return new JwtValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "Invalid license token format"
                    };
                }

                // Check machine_id claim - must match this machine
                var machineCheckResult = CheckMachineBinding(jsonToken);
                if (!machineCheckResult.IsValid)
                {
                    return machineCheckResult;
                }

                // Extract expiry date
                DateTime expiryDate = DateTime.MinValue;
                // Without an exp claim the expiry stays DateTime.MinValue, though the token still
                // counts as valid.
                if (jsonToken.TryGetPayloadValue<long>("exp", out var exp))
                {
                    expiryDate = DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime;
                }

                // Extract client name
                string? clientName = null;
                if (jsonToken.TryGetPayloadValue<string>("client_name", out var name))
                {
                    clientName = name;
                }

                // Extract client id
                string? clientId = null;
                if (jsonToken.TryGetPayloadValue<string>("sub", out var sub))
                {
                    clientId = sub;
                }

                // Only a fully valid result is kept; every failure path returns without setting
                // it.
                _lastValidationResult = new JwtValidationResult
                {
                    IsValid = true,
                    ExpiryDate = expiryDate,
                    ClientName = clientName,
                    ClientId = clientId
                };

                return _lastValidationResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "JWT validation failed with exception");
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"License verification failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Gets the last error message from validation.
        /// </summary>
        public string GetErrorMessage()
        {
            // Failures are never stored in _lastValidationResult, so after a failed validation
            // this returns "Unknown error"; the message is only on the returned result.
            return _lastValidationResult?.ErrorMessage ?? "Unknown error";
        }

        private string? LoadEmbeddedPublicKey()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The name must match the embedded resource's default namespace plus folder path,
                // or the stream is null.
                using var stream = assembly.GetManifestResourceStream(PublicKeyResourceName);

                if (stream == null)
                {
                    _logger.LogError("Could not find embedded public key resource: {ResourceName}", PublicKeyResourceName);
                    return null;
                }

                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load embedded public key");
                return null;
            }
        }

        private JwtValidationResult HandleValidationFailure(TokenValidationResult result)
        {
            // A failed result with no exception gets a generic message.
            if (result.Exception == null)
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Invalid license token"
                };
            }

            var exception = result.Exception;

            // Checked before the general cases so each known failure gets its own message; any
            // other exception falls through to its raw message.
            if (exception is SecurityTokenExpiredException expiredEx)
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"License token has expired on {expiredEx.Expires:yyyy-MM-dd}"
                };
            }

            if (exception is SecurityTokenInvalidSignatureException)
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Invalid license token - signature verification failed"
                };
            }

            if (exception is SecurityTokenInvalidIssuerException)
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Invalid license token - not issued by Cyvelio"
                };
            }

            if (exception is SecurityTokenInvalidAudienceException)
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Invalid license token - not valid for PelriZa"
                };
            }

            return new JwtValidationResult
            {
                IsValid = false,
                ErrorMessage = $"Invalid license token: {exception.Message}"
            };
        }

        /// <summary>
        /// Checks if the token's machine_id claim matches this machine.
        /// </summary>
        /// <remarks>
        /// Machine binding enforcement:
        /// - If machine_id is empty or "*", the token can be used on any machine
        /// - Otherwise, the machine_id must match this machine's fingerprint
        /// </remarks>
        /// <param name="jsonToken">The validated JWT token.</param>
        /// <returns>Validation result with IsValid=true if machine matches or token allows any machine.</returns>
        private JwtValidationResult CheckMachineBinding(JsonWebToken jsonToken)
        {
            // Extract machine_id from token claims
            string? tokenMachineId = null;
            if (jsonToken.TryGetPayloadValue<string>("machine_id", out var machineIdClaim))
            {
                tokenMachineId = machineIdClaim;
            }

            // Check if token allows any machine (machine_id isn't set, or set to wildcard)
            if (string.IsNullOrEmpty(tokenMachineId) || tokenMachineId == "*")
            {
                // Token has no machine binding or wildcard - any machine is allowed
                return new JwtValidationResult { IsValid = true };
            }

            // Get the current machine's fingerprint
            string? currentMachineId = CyvelioJwt.MachineFingerprint.GetMachineId();
            // A bound token is rejected on a machine whose fingerprint cannot be read, and never
            // allowed through.
            if (string.IsNullOrEmpty(currentMachineId))
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Could not determine machine ID for license verification"
                };
            }

            // Compare machine IDs - must match exactly
            if (tokenMachineId != currentMachineId)
            {
                return new JwtValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"License token is not valid for this machine (expected: {tokenMachineId}, current: {currentMachineId})"
                };
            }

            return new JwtValidationResult { IsValid = true };
        }
    }

    /// <summary>
    /// Result of JWT token validation.
    /// </summary>
    internal class JwtValidationResult
    {
        public bool IsValid { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string? ClientName { get; set; }
        public string? ClientId { get; set; }
    }
}
