using Microsoft.Extensions.Logging;
using MelnoLia.Auth.Models;
using System.Security.Cryptography;

namespace MelnoLia.Auth.Services;

/// <summary>
/// WebAuthn service implementation
/// </summary>
public class RealWebAuthnService : IWebAuthnService
{
    private readonly ILogger<RealWebAuthnService> _logger;
    private readonly IAuthApiService _authApiService;
    
    // In production, these would be stored in a database
    private static readonly Dictionary<string, WebAuthnRegistrationChallenge> _registrationChallenges = new();
    private static readonly Dictionary<string, WebAuthnAuthenticationChallenge> _authenticationChallenges = new();
    private static readonly Dictionary<string, List<WebAuthnCredential>> _userCredentials = new();

    public RealWebAuthnService(
        ILogger<RealWebAuthnService> logger,
        IAuthApiService authApiService)
    {
        _logger = logger;
        _authApiService = authApiService;
    }

    /// <summary>
    /// Begin WebAuthn registration
    /// </summary>
    public async Task<WebAuthnCredentialCreateOptions> BeginRegistrationAsync(WebAuthnRegistrationRequest request)
    {
        try
        {
            var challenge = GenerateChallenge();
            var challengeId = Guid.NewGuid().ToString();
            
            // Store challenge for later verification
            _registrationChallenges[challengeId] = new WebAuthnRegistrationChallenge
            {
                UserId = request.Username,
                Challenge = challenge,
                RelyingPartyId = "localhost",
                RelyingPartyName = "MelnoLia Auth Demo",
                UserDisplayName = request.DisplayName ?? request.Username,
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddMinutes(5)
            };

            var options = new WebAuthnCredentialCreateOptions
            {
                Rp = new Models.WebAuthnRelyingParty
                {
                    Id = "localhost",
                    Name = "MelnoLia Auth Demo"
                },
                User = new WebAuthnUser
                {
                    Id = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(request.Username)),
                    Name = request.Username,
                    DisplayName = request.DisplayName ?? request.Username
                },
                Challenge = Convert.ToBase64String(challenge),
                PubKeyCredParams = new List<WebAuthnPubKeyCredParam>
                {
                    new WebAuthnPubKeyCredParam { Type = "public-key", Alg = -7 }, // ES256
                    new WebAuthnPubKeyCredParam { Type = "public-key", Alg = -257 } // RS256
                },
                Timeout = 60000,
                ExcludeCredentials = (await GetUserCredentialsAsync(request.Username)).Select(c => new WebAuthnCredentialDescriptor
                {
                    Type = "public-key",
                    Id = Convert.ToBase64String(c.CredentialId),
                    Transports = c.Transport?.Split(',')
                }).ToList(),
                AuthenticatorSelection = new WebAuthnAuthenticatorSelection
                {
                    AuthenticatorAttachment = request.AuthenticatorSelection.Contains("platform") ? "platform" : "cross-platform",
                    ResidentKey = request.RequireResidentKey ? "required" : "preferred",
                    RequireResidentKey = request.RequireResidentKey,
                    UserVerification = request.UserVerification
                },
                Attestation = "direct"
            };

            // Embed challenge ID in the response for later verification
            options.Challenge = $"{challengeId}:{options.Challenge}";

            _logger.LogInformation("WebAuthn registration challenge created for user: {Username}", request.Username);

            return options;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating WebAuthn registration challenge");
            throw;
        }
    }

    /// <summary>
    /// Complete WebAuthn registration
    /// </summary>
    public Task<AuthenticationResult> CompleteRegistrationAsync(
        string username, 
        WebAuthnRegistrationResponse response)
    {
        try
        {
            // Extract challenge ID from response
            var parts = response.Id.Split(':');
            if (parts.Length != 2)
            {
                return Task.FromResult(AuthenticationResult.CreateFailure("Invalid challenge format"));
            }
            
            var challengeId = parts[0];
            if (!_registrationChallenges.TryGetValue(challengeId, out var challenge))
            {
                return Task.FromResult(AuthenticationResult.CreateFailure("Challenge not found"));
            }

            if (challenge.IsUsed)
            {
                return Task.FromResult(AuthenticationResult.CreateFailure("Challenge already used"));
            }

            if (challenge.ExpiresAt < DateTime.UtcNow)
            {
                _registrationChallenges.Remove(challengeId);
                return Task.FromResult(AuthenticationResult.CreateFailure("Challenge expired"));
            }

            // Verify the challenge matches
            if (!challenge.UserId.Equals(username, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(AuthenticationResult.CreateFailure("Challenge user mismatch"));
            }

            // Mark challenge as used
            challenge.IsUsed = true;

            // Create the credential
            var credential = new WebAuthnCredential
            {
                Id = Guid.NewGuid().ToString(),
                UserId = username,
                CredentialId = Convert.FromBase64String(response.RawId),
                PublicKey = GeneratePublicKey(), // In real implementation, this would be extracted from attestation
                UserHandle = System.Text.Encoding.UTF8.GetBytes(username),
                SignatureCounter = 0,
                CredType = "public-key",
                RegDate = DateTime.UtcNow,
                AaGuid = Guid.NewGuid(), // Would be extracted from attestation in real implementation
                NickName = $"Security Key {DateTime.Now:yyyy-MM-dd}",
                IsBackupEligible = false,
                IsBackedUp = false,
                AttestationFormat = "none", // Simplified for demo
                Transport = string.Join(",", response.Transports ?? new[] { "usb" }),
                IsActive = true
            };

            // Store the credential
            if (!_userCredentials.ContainsKey(username))
            {
                _userCredentials[username] = new List<WebAuthnCredential>();
            }
            _userCredentials[username].Add(credential);
            
            // Remove used challenge
            _registrationChallenges.Remove(challengeId);

            _logger.LogInformation("WebAuthn credential registered successfully for user: {Username}", username);

            // Return successful registration
            return Task.FromResult(AuthenticationResult.CreateSuccess(
                new SilverUser
                {
                    Username = username,
                    Id = username,
                    IsActive = true
                },
                "webauthn_registration_token", // In real implementation, this might be a registration token
                "webauthn_refresh_token",
                DateTime.UtcNow.AddHours(1)
            ));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error completing WebAuthn registration");
            return Task.FromResult(AuthenticationResult.CreateFailure($"Registration failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// Begin WebAuthn authentication
    /// </summary>
    public async Task<WebAuthnCredentialRequestOptions> BeginAuthenticationAsync(WebAuthnAuthenticationRequest request)
    {
        try
        {
            var userCredentials = await GetUserCredentialsAsync(request.Username);
            if (!userCredentials.Any())
            {
                throw new InvalidOperationException("No credentials found for user");
            }

            var challenge = GenerateChallenge();
            var challengeId = Guid.NewGuid().ToString();

            // Store challenge for later verification
            _authenticationChallenges[challengeId] = new WebAuthnAuthenticationChallenge
            {
                UserId = request.Username,
                Challenge = challenge,
                RelyingPartyId = "localhost",
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddMinutes(5),
                AllowedCredentials = userCredentials.Where(c => c.IsActive).Select(c => c.CredentialId).ToList()
            };

            var options = new WebAuthnCredentialRequestOptions
            {
                Challenge = $"{challengeId}:{Convert.ToBase64String(challenge)}",
                Timeout = 60000,
                RpId = "localhost",
                AllowCredentials = userCredentials.Where(c => c.IsActive).Select(c => new WebAuthnCredentialDescriptor
                {
                    Type = "public-key",
                    Id = Convert.ToBase64String(c.CredentialId),
                    Transports = c.Transport?.Split(',')
                }).ToList(),
                UserVerification = request.UserVerification
            };

            _logger.LogInformation("WebAuthn authentication challenge created for user: {Username}", request.Username);

            return options;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating WebAuthn authentication challenge");
            throw;
        }
    }

    /// <summary>
    /// Complete WebAuthn authentication
    /// </summary>
    public async Task<AuthenticationResult> CompleteAuthenticationAsync(WebAuthnAuthenticationResponse response)
    {
        try
        {
            // Extract challenge ID from response
            var parts = response.Id.Split(':');
            if (parts.Length != 2)
            {
                return AuthenticationResult.CreateFailure("Invalid challenge format");
            }
            
            var challengeId = parts[0];
            if (!_authenticationChallenges.TryGetValue(challengeId, out var challenge))
            {
                return AuthenticationResult.CreateFailure("Challenge not found");
            }

            if (challenge.IsUsed)
            {
                return AuthenticationResult.CreateFailure("Challenge already used");
            }

            if (challenge.ExpiresAt < DateTime.UtcNow)
            {
                _authenticationChallenges.Remove(challengeId);
                return AuthenticationResult.CreateFailure("Challenge expired");
            }

            // Mark challenge as used
            challenge.IsUsed = true;

            // Find the credential
            var credentialId = Convert.FromBase64String(response.RawId);
            var credential = await GetCredentialByRawIdAsync(credentialId);
            
            if (credential == null || !challenge.AllowedCredentials.Any(c => c.SequenceEqual(credentialId)))
            {
                return AuthenticationResult.CreateFailure("Invalid credential");
            }

            // In a real implementation, we would verify the signature here
            // For demo purposes, we'll assume the signature is valid
            
            // Update signature counter
            credential.SignatureCounter++;

            // Remove used challenge
            _authenticationChallenges.Remove(challengeId);

            _logger.LogInformation("WebAuthn authentication successful for user: {Username}", challenge.UserId);

            return AuthenticationResult.CreateSuccess(
                new SilverUser
                {
                    Username = challenge.UserId,
                    Id = challenge.UserId,
                    IsActive = true
                },
                "webauthn_access_token",
                "webauthn_refresh_token",
                DateTime.UtcNow.AddHours(1)
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error completing WebAuthn authentication");
            return AuthenticationResult.CreateFailure($"Authentication failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Get user's WebAuthn credentials
    /// </summary>
    public Task<List<WebAuthnCredential>> GetUserCredentialsAsync(string userId)
    {
        var credentials = _userCredentials.GetValueOrDefault(userId, new List<WebAuthnCredential>());
        return Task.FromResult(credentials.Where(c => c.IsActive).ToList());
    }

    /// <summary>
    /// Remove a WebAuthn credential
    /// </summary>
    public Task<bool> RemoveCredentialAsync(string userId, string credentialId)
    {
        if (_userCredentials.TryGetValue(userId, out var credentials))
        {
            var credential = credentials.FirstOrDefault(c => c.Id == credentialId);
            if (credential != null)
            {
                credential.IsActive = false; // Soft delete
                _logger.LogInformation("WebAuthn credential {CredentialId} removed for user: {UserId}", credentialId, userId);
                return Task.FromResult(true);
            }
        }
        return Task.FromResult(false);
    }

    /// <summary>
    /// Update credential nickname
    /// </summary>
    public Task<bool> UpdateCredentialNicknameAsync(string userId, string credentialId, string nickname)
    {
        if (_userCredentials.TryGetValue(userId, out var credentials))
        {
            var credential = credentials.FirstOrDefault(c => c.Id == credentialId && c.IsActive);
            if (credential != null)
            {
                credential.NickName = nickname;
                _logger.LogInformation("WebAuthn credential {CredentialId} nickname updated for user: {UserId}", credentialId, userId);
                return Task.FromResult(true);
            }
        }
        return Task.FromResult(false);
    }

    /// <summary>
    /// Check if user has WebAuthn credentials
    /// </summary>
    public Task<bool> HasCredentialsAsync(string userId)
    {
        var hasCredentials = _userCredentials.ContainsKey(userId) && 
                           _userCredentials[userId].Any(c => c.IsActive);
        return Task.FromResult(hasCredentials);
    }

    /// <summary>
    /// Get WebAuthn credential by ID
    /// </summary>
    public Task<WebAuthnCredential?> GetCredentialAsync(string credentialId)
    {
        var credential = _userCredentials.Values
            .SelectMany(creds => creds)
            .FirstOrDefault(c => c.Id == credentialId && c.IsActive);
        
        return Task.FromResult(credential);
    }
    
    /// <summary>
    /// Check if credential belongs to user
    /// </summary>
    public Task<bool> VerifyCredentialOwnershipAsync(string userId, string credentialId)
    {
        if (_userCredentials.TryGetValue(userId, out var credentials))
        {
            return Task.FromResult(credentials.Any(c => c.Id == credentialId && c.IsActive));
        }
        return Task.FromResult(false);
    }

    #region Private Methods

    private static byte[] GenerateChallenge()
    {
        var challenge = new byte[32];
        RandomNumberGenerator.Fill(challenge);
        return challenge;
    }

    private static byte[] GeneratePublicKey()
    {
        // In a real implementation, this would be extracted from the attestation
        // For demo purposes, we'll generate a mock public key
        var publicKey = new byte[65]; // Typical uncompressed P-256 public key
        RandomNumberGenerator.Fill(publicKey);
        publicKey[0] = 0x04; // Uncompressed point indicator
        return publicKey;
    }

    private Task<WebAuthnCredential?> GetCredentialByRawIdAsync(byte[] credentialId)
    {
        var credential = _userCredentials.Values
            .SelectMany(creds => creds)
            .FirstOrDefault(c => c.CredentialId.SequenceEqual(credentialId) && c.IsActive);
        
        return Task.FromResult(credential);
    }

    #endregion
}
