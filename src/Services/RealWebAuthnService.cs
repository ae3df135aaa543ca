/*
 * Runs a WebAuthn relying party whose state lives in process memory. Each begin method makes a
 * random 32-byte challenge, stores it under a new GUID in a static dictionary with a five-minute
 * expiry, and returns browser options whose challenge string is "id:base64". The matching complete
 * method splits the response Id on ':' to find that entry and rejects it if it is missing, used or
 * expired. It then checks the client data, the authenticator data and the attestation or assertion
 * signature before it touches any credential. Credentials are kept in a static per-user map shared
 * by every instance, and removing one only clears IsActive.
 */
using Microsoft.Extensions.Logging;
using MelnoLia.Auth.Models;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace MelnoLia.Auth.Services;

/// <summary>
/// WebAuthn service implementation
/// </summary>
public class RealWebAuthnService : IWebAuthnService
{
    private readonly ILogger<RealWebAuthnService> _logger;
    private readonly IAuthApiService _authApiService;
    
    // In production, these would be stored in a database
    private static readonly ConcurrentDictionary<string, WebAuthnRegistrationChallenge> _registrationChallenges = new();
    /// <summary>
    /// Static like the registration map, so a challenge made by one service instance can be
    /// completed by another. Entries leave only when they are completed successfully or found
    /// expired.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WebAuthnAuthenticationChallenge> _authenticationChallenges = new();
    /// <summary>
    /// Each user's list is replaced, never changed, when a key is added, so readers may enumerate it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<WebAuthnCredential>> _userCredentials = new();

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
            // The raw bytes are stored. IsClientDataValid later compares them, base64url-encoded,
            // with the challenge echoed in the client data.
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

            // User.Id is the base64 of the username's UTF-8 bytes, which matches the UserHandle
            // saved at completion. The two PubKeyCredParams, -7 and -257, are the only algorithms
            // VerifySignature can check. ExcludeCredentials lists the user's active keys so an
            // authenticator already registered is not registered again, and the comma-joined
            // Transport saved at registration is split back into an array. Attachment becomes
            // "platform" only when the request's selection contains that word.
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
            // The error is logged and rethrown, so the caller gets the original exception. The
            // complete methods instead turn errors into failure results.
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
            // The Id must split into exactly two parts: "abc:xyz" gives challenge id "abc", while
            // an Id with no colon or with two colons fails here.
            if (parts.Length != 2)
            {
                return Task.FromResult(AuthenticationResult.CreateFailure("Invalid challenge format"));
            }
            
            var challengeId = parts[0];
            if (!_registrationChallenges.TryGetValue(challengeId, out var challenge))
            {
                return Task.FromResult(AuthenticationResult.CreateFailure("Challenge not found"));
            }

            // The flag is set below before any cryptographic check. A challenge that then fails
            // verification stays in the map marked used, so it can't be tried a second time.
            if (challenge.IsUsed)
            {
                return Task.FromResult(AuthenticationResult.CreateFailure("Challenge already used"));
            }

            // Only expired entries are removed on this path. Entries rejected for the other
            // reasons stay in the map.
            if (challenge.ExpiresAt < DateTime.UtcNow)
            {
                _registrationChallenges.TryRemove(challengeId, out _);
                return Task.FromResult(AuthenticationResult.CreateFailure("Challenge expired"));
            }

            // Verify the challenge matches
            if (!challenge.UserId.Equals(username, StringComparison.OrdinalIgnoreCase))
            {
                // The username is compared ignoring case, so "Alice" can complete a challenge
                // issued to "alice".
                return Task.FromResult(AuthenticationResult.CreateFailure("Challenge user mismatch"));
            }

            // Mark challenge as used
            challenge.IsUsed = true;

            // The browser must have answered this challenge for this relying party, and the key
            // is the one the authenticator attested
            var clientDataJson = Convert.FromBase64String(response.ClientDataJson);
            // The attestation is parsed only when the client data passes. Its signatures cover the
            // SHA-256 of the exact client data bytes the browser sent, not a re-serialised copy.
            var attested = IsClientDataValid(clientDataJson, "webauthn.create", challenge.Challenge, challenge.RelyingPartyId)
                ? ReadAttestation(Convert.FromBase64String(response.AttestationObject), SHA256.HashData(clientDataJson), challenge.RelyingPartyId)
                : null;
            // The credential id inside the attested data must equal RawId byte for byte, so the
            // stored id is the one the authenticator signed.
            if (attested == null || !attested.Value.CredentialId.AsSpan().SequenceEqual(Convert.FromBase64String(response.RawId)))
            {
                return Task.FromResult(AuthenticationResult.CreateFailure("Invalid attestation"));
            }
            // Authenticator data layout used below: bytes 0–31 hold the relying party hash, byte
            // 32 the flags (0x08 backup-eligible, 0x10 backed-up), bytes 33–36 the big-endian
            // signature counter and bytes 37–52 the AAGUID. ReadAttestation has already required
            // the attested-data flag, so all these offsets exist.
            var (format, authenticatorData, credentialId, publicKey) = attested.Value;

            // Create the credential
            var credential = new WebAuthnCredential
            {
                Id = Guid.NewGuid().ToString(),
                UserId = username,
                CredentialId = credentialId,
                PublicKey = publicKey,
                UserHandle = System.Text.Encoding.UTF8.GetBytes(username),
                SignatureCounter = BinaryPrimitives.ReadUInt32BigEndian(authenticatorData.AsSpan(33, 4)),
                CredType = "public-key",
                RegDate = DateTime.UtcNow,
                AaGuid = new Guid(authenticatorData.AsSpan(37, 16), bigEndian: true),
                NickName = $"Security Key {DateTime.Now:yyyy-MM-dd}",
                IsBackupEligible = (authenticatorData[32] & 0x08) != 0,
                IsBackedUp = (authenticatorData[32] & 0x10) != 0,
                AttestationFormat = format,
                Transport = string.Join(",", response.Transports ?? new[] { "usb" }),
                IsActive = true
            };

            // Store the credential
            _userCredentials.AddOrUpdate(username, _ => new List<WebAuthnCredential> { credential },
                (_, credentials) => new List<WebAuthnCredential>(credentials) { credential });
            
            // Remove used challenge
            _registrationChallenges.TryRemove(challengeId, out _);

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
            // Any exception (bad base64, malformed CBOR, or client data JSON missing a property)
            // becomes a failure result carrying the exception message.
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
            // GetUserCredentialsAsync returns only active keys. A user with none gets an
            // InvalidOperationException, which is logged and rethrown below.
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

            // AllowedCredentials in the stored challenge snapshots the raw ids offered here. The
            // completion step checks the responding key against that list.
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
            // The same "challengeId:…" split as in registration: anything other than exactly two
            // parts is rejected.
            if (parts.Length != 2)
            {
                return AuthenticationResult.CreateFailure("Invalid challenge format");
            }
            
            var challengeId = parts[0];
            if (!_authenticationChallenges.TryGetValue(challengeId, out var challenge))
            {
                return AuthenticationResult.CreateFailure("Challenge not found");
            }

            // As in registration, the challenge is marked used before the signature is checked, so
            // one failed attempt consumes it.
            if (challenge.IsUsed)
            {
                return AuthenticationResult.CreateFailure("Challenge already used");
            }

            if (challenge.ExpiresAt < DateTime.UtcNow)
            {
                _authenticationChallenges.TryRemove(challengeId, out _);
                return AuthenticationResult.CreateFailure("Challenge expired");
            }

            // Mark challenge as used
            challenge.IsUsed = true;

            // Find the credential
            var credentialId = Convert.FromBase64String(response.RawId);
            // The lookup runs across every user's keys by raw id and skips inactive ones. A key
            // removed after the challenge was issued is therefore refused even though the snapshot
            // still lists it.
            var credential = await GetCredentialByRawIdAsync(credentialId);
            
            // The key must also appear in the snapshot taken at begin time. A key registered to
            // another user is refused even if it exists and is active.
            if (credential == null || !challenge.AllowedCredentials.Any(c => c.SequenceEqual(credentialId)))
            {
                return AuthenticationResult.CreateFailure("Invalid credential");
            }

            // The browser must have answered this challenge, and the stored key must have signed
            // the authenticator data and the client data
            var clientDataJson = Convert.FromBase64String(response.ClientDataJson);
            var authenticatorData = Convert.FromBase64String(response.AuthenticatorData);
            // The checks run in order and stop at the first failure. The length check in
            // IsAuthenticatorDataValid (at least 37 bytes) guarantees that bytes 33–36 exist for
            // the counter read below. The signed message is the authenticator data followed by the
            // SHA-256 of the client data JSON.
            if (!IsClientDataValid(clientDataJson, "webauthn.get", challenge.Challenge, challenge.RelyingPartyId)
                || !IsAuthenticatorDataValid(authenticatorData, challenge.RelyingPartyId)
                || !VerifySignature(ReadCoseKey(credential.PublicKey), [.. authenticatorData, .. SHA256.HashData(clientDataJson)],
                    Convert.FromBase64String(response.Signature)))
            {
                return AuthenticationResult.CreateFailure("Invalid signature");
            }

            // Update signature counter
            credential.SignatureCounter = BinaryPrimitives.ReadUInt32BigEndian(authenticatorData.AsSpan(33, 4));

            // Remove used challenge
            _authenticationChallenges.TryRemove(challengeId, out _);

            // The signed-in user is taken from the stored challenge, not from anything in the
            // response.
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
            // Malformed input (bad base64, missing JSON property, COSE key without the expected
            // labels) ends here as a failure result with the exception text.
            return AuthenticationResult.CreateFailure($"Authentication failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Get user's WebAuthn credentials
    /// </summary>
    public Task<List<WebAuthnCredential>> GetUserCredentialsAsync(string userId)
    {
        // An unknown user gets an empty list. The result is a new filtered list, so callers can't
        // change the stored one through it.
        var credentials = _userCredentials.GetValueOrDefault(userId, new List<WebAuthnCredential>());
        return Task.FromResult(credentials.Where(c => c.IsActive).ToList());
    }

    /// <summary>
    /// Remove a WebAuthn credential
    /// </summary>
    public Task<bool> RemoveCredentialAsync(string userId, string credentialId)
    {
        // The match is on the record's GUID string Id, not the authenticator's CredentialId bytes.
        // The record stays in the list, and every other method skips it because they all filter on
        // IsActive.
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
            // Inactive keys can't be renamed; such a call returns false just as for an unknown id.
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
        // True only when the user has at least one active key. Soft-deleted records alone give
        // false.
        var hasCredentials = _userCredentials.ContainsKey(userId) && 
                           _userCredentials[userId].Any(c => c.IsActive);
        return Task.FromResult(hasCredentials);
    }

    /// <summary>
    /// Get WebAuthn credential by ID
    /// </summary>
    public Task<WebAuthnCredential?> GetCredentialAsync(string credentialId)
    {
        // Searches all users' keys by record Id and returns the first active match, or null.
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
            // False both for an unknown user and for an id that belongs to someone else or is
            // inactive.
            return Task.FromResult(credentials.Any(c => c.Id == credentialId && c.IsActive));
        }
        return Task.FromResult(false);
    }

    #region Private Methods

    /// <summary>
    /// 32 bytes from the cryptographic random generator serve as the single-use challenge.
    /// </summary>
    private static byte[] GenerateChallenge()
    {
        var challenge = new byte[32];
        RandomNumberGenerator.Fill(challenge);
        return challenge;
    }

    /// <summary>
    /// Client data must be of the ceremony's type, carry the stored challenge and come from an
    /// origin on the relying party's host.
    /// </summary>
    private static bool IsClientDataValid(byte[] clientDataJson, string type, byte[] challenge, string relyingPartyId)
    {
        using var clientData = JsonDocument.Parse(clientDataJson);
        var root = clientData.RootElement;
        return root.GetProperty("type").GetString() == type
            && root.GetProperty("challenge").GetString() == Base64Url.EncodeToString(challenge)
            && Uri.TryCreate(root.GetProperty("origin").GetString(), UriKind.Absolute, out var origin)
            && origin.Host == relyingPartyId;
    }

    /// <summary>
    /// Authenticator data must be for the relying party and show that the user was present.
    /// </summary>
    private static bool IsAuthenticatorDataValid(byte[] authenticatorData, string relyingPartyId) =>
        authenticatorData.Length >= 37
        && authenticatorData.AsSpan(0, 32).SequenceEqual(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(relyingPartyId)))
        && (authenticatorData[32] & 0x01) != 0;

    /// <summary>
    /// Reads an attestation object and gives its format, its authenticator data and the attested
    /// credential id and COSE public key, or null when the authenticator data or the statement
    /// does not verify. "packed" and "fido-u2f" statements are verified; "none" has nothing to
    /// verify, and the statements of other formats are not read, so they count as "none".
    /// </summary>
    private static (string Format, byte[] AuthenticatorData, byte[] CredentialId, byte[] PublicKey)? ReadAttestation(
        byte[] attestationObject, byte[] clientDataHash, string relyingPartyId)
    {
        var reader = new CborReader(attestationObject);
        string format = "";
        byte[] authenticatorData = Array.Empty<byte>();
        var statement = new Dictionary<string, object>();
        // Top-level keys may come in any order. Each one is read by name, and unknown keys are
        // skipped.
        var count = reader.ReadStartMap();
        for (var i = 0; i < count; i++)
        {
            switch (reader.ReadTextString())
            {
                case "fmt": format = reader.ReadTextString(); break;
                case "authData": authenticatorData = reader.ReadByteString(); break;
                case "attStmt":
                    var entries = reader.ReadStartMap();
                    for (var j = 0; j < entries; j++)
                    {
                        var name = reader.ReadTextString();
                        // "alg" is read as an integer and "x5c" as an array of byte strings. Every
                        // other statement entry, such as "sig", must be a byte string, or the
                        // reader throws.
                        statement[name] = name == "alg" ? reader.ReadInt64() : name == "x5c" ? ReadByteStrings(reader) : (object)reader.ReadByteString();
                    }
                    reader.ReadEndMap();
                    break;
                default: reader.SkipValue(); break;
            }
        }

        // Attested credential data (flag 0x40): AAGUID, id length, id, then the COSE key
        if (!IsAuthenticatorDataValid(authenticatorData, relyingPartyId) || (authenticatorData[32] & 0x40) == 0)
        {
            // Null results when the relying party hash or the user-present flag fails, or when
            // flag 0x40 (attested credential data) is clear, because the offsets below would not
            // exist.
            return null;
        }
        // The id length is a two-byte big-endian value at 53–54, and the id starts at 55. With
        // idLength 16, the id covers bytes 55–70 and the COSE key starts at 71.
        var idLength = BinaryPrimitives.ReadUInt16BigEndian(authenticatorData.AsSpan(53, 2));
        var credentialId = authenticatorData.AsSpan(55, idLength).ToArray();
        // Only one encoded CBOR value is taken as the key. Multiple root values are allowed so
        // that any extension data after it is left unread.
        var publicKey = new CborReader(authenticatorData.AsMemory(55 + idLength), allowMultipleRootLevelValues: true)
            .ReadEncodedValue().ToArray();
        var key = ReadCoseKey(publicKey);

        byte[] signedData = [.. authenticatorData, .. clientDataHash];
        // A missing "sig" becomes an empty array, which no verifier accepts, so that format fails.
        var signature = statement.GetValueOrDefault("sig") as byte[] ?? Array.Empty<byte>();
        // The first x5c entry is the attestation certificate whose key signed the statement.
        var certificate = (statement.GetValueOrDefault("x5c") as List<byte[]>)?.FirstOrDefault();
        // Packed with a certificate is checked with the certificate's key. Packed without one
        // (self attestation) must name the same algorithm as the COSE key's label 3 and be signed
        // by the credential key itself. Fido-u2f signs 0x00 ‖ relying party hash ‖ client data
        // hash ‖ credential id ‖ 0x04 ‖ X ‖ Y, the uncompressed EC point. Every other format is
        // accepted unchecked.
        var verified = format switch
        {
            "packed" when certificate != null => VerifyWithCertificate(certificate, signedData, signature),
            "packed" => Equals(statement.GetValueOrDefault("alg"), key.GetValueOrDefault(3)) && VerifySignature(key, signedData, signature),
            "fido-u2f" => certificate != null && VerifyWithCertificate(certificate,
                [0x00, .. authenticatorData.AsSpan(0, 32), .. clientDataHash, .. credentialId, 0x04, .. (byte[])key[-2], .. (byte[])key[-3]],
                signature),
            _ => true
        };
        return verified ? (format, authenticatorData, credentialId, publicKey) : null;
    }

    /// <summary>
    /// Reads a definite-length CBOR array of byte strings, as in "x5c".
    /// </summary>
    private static List<byte[]> ReadByteStrings(CborReader reader)
    {
        var items = new List<byte[]>();
        var count = reader.ReadStartArray();
        for (var i = 0; i < count; i++)
        {
            items.Add(reader.ReadByteString());
        }
        reader.ReadEndArray();
        return items;
    }

    /// <summary>
    /// The parameters of a COSE key by label: 3 is the algorithm, and -1/-2/-3 the curve and
    /// point (EC2) or -1/-2 the modulus and exponent (RSA).
    /// </summary>
    private static Dictionary<long, object> ReadCoseKey(byte[] coseKey)
    {
        // Values are read as byte strings or integers only. Any other CBOR type under a label
        // makes the reader throw.
        var reader = new CborReader(coseKey);
        var parameters = new Dictionary<long, object>();
        var count = reader.ReadStartMap();
        for (var i = 0; i < count; i++)
        {
            var label = reader.ReadInt64();
            parameters[label] = reader.PeekState() == CborReaderState.ByteString ? reader.ReadByteString() : reader.ReadInt64();
        }
        return parameters;
    }

    /// <summary>
    /// Verifies an ES256 or RS256 signature, the two algorithms offered at registration.
    /// </summary>
    private static bool VerifySignature(Dictionary<long, object> key, byte[] data, byte[] signature)
    {
        // Label 3 holds a boxed long, so the cases use long constants. Comparing with int
        // constants would never match.
        switch (key.GetValueOrDefault(3))
        {
            case -7L:
            {
                // The P-256 public point comes from labels -2 (X) and -3 (Y). Label -1, the curve,
                // is not read.
                using var ecdsa = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = (byte[])key[-2], Y = (byte[])key[-3] }
                });
                // WebAuthn ES256 signatures are DER-encoded sequences rather than raw r‖s, hence
                // the Rfc3279 format.
                return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            case -257L:
            {
                // For RSA keys, label -1 is the modulus and -2 the exponent. Signatures use PKCS#1
                // v1.5 padding with SHA-256.
                using var rsa = RSA.Create(new RSAParameters { Modulus = (byte[])key[-1], Exponent = (byte[])key[-2] });
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            default:
                // A missing or unsupported algorithm label fails verification instead of throwing.
                return false;
        }
    }

    /// <summary>
    /// The certificate's EC key is tried first, then its RSA key. A certificate with neither gives
    /// false.
    /// </summary>
    private static bool VerifyWithCertificate(byte[] certificate, byte[] data, byte[] signature)
    {
        using var attestationCertificate = X509CertificateLoader.LoadCertificate(certificate);
        using var ecdsa = attestationCertificate.GetECDsaPublicKey();
        if (ecdsa != null)
        {
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        using var rsa = attestationCertificate.GetRSAPublicKey();
        return rsa != null && rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Matches the authenticator's raw credential id bytes across all users, active keys only.
    /// </summary>
    private Task<WebAuthnCredential?> GetCredentialByRawIdAsync(byte[] credentialId)
    {
        var credential = _userCredentials.Values
            .SelectMany(creds => creds)
            .FirstOrDefault(c => c.CredentialId.SequenceEqual(credentialId) && c.IsActive);
        
        return Task.FromResult(credential);
    }

    #endregion
}
