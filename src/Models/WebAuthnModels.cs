namespace MelnoLia.Auth.Models;

/// <summary>
/// A registered security key of a user.
/// </summary>
public class WebAuthnCredential
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public byte[] CredentialId { get; set; } = Array.Empty<byte>();
    public byte[] PublicKey { get; set; } = Array.Empty<byte>();
    public byte[] UserHandle { get; set; } = Array.Empty<byte>();
    public uint SignatureCounter { get; set; }
    public string CredType { get; set; } = "public-key";
    public DateTime RegDate { get; set; }
    public Guid AaGuid { get; set; }
    public string? NickName { get; set; }
    public bool IsBackupEligible { get; set; }
    public bool IsBackedUp { get; set; }
    public string? AttestationFormat { get; set; }

    /// <summary>
    /// Comma-separated transports, for example "usb,nfc".
    /// </summary>
    public string? Transport { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// A registration challenge the server keeps until the browser answers it.
/// </summary>
public class WebAuthnRegistrationChallenge
{
    public string UserId { get; set; } = string.Empty;
    public byte[] Challenge { get; set; } = Array.Empty<byte>();
    public string RelyingPartyId { get; set; } = string.Empty;
    public string RelyingPartyName { get; set; } = string.Empty;
    public string UserDisplayName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsUsed { get; set; }
}

/// <summary>
/// A sign-in challenge and the credentials allowed to answer it.
/// </summary>
public class WebAuthnAuthenticationChallenge
{
    public string UserId { get; set; } = string.Empty;
    public byte[] Challenge { get; set; } = Array.Empty<byte>();
    public string RelyingPartyId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public List<byte[]> AllowedCredentials { get; set; } = new();
    public bool IsUsed { get; set; }
}

/// <summary>
/// Options for navigator.credentials.create; binary values are base64 and the challenge is
/// "challengeId:base64".
/// </summary>
public class WebAuthnCredentialCreateOptions
{
    public WebAuthnRelyingParty Rp { get; set; } = new();
    public WebAuthnUser User { get; set; } = new();
    public string Challenge { get; set; } = string.Empty;
    public List<WebAuthnPubKeyCredParam> PubKeyCredParams { get; set; } = new();
    public int Timeout { get; set; }
    public List<WebAuthnCredentialDescriptor> ExcludeCredentials { get; set; } = new();
    public WebAuthnAuthenticatorSelection AuthenticatorSelection { get; set; } = new();
    public string Attestation { get; set; } = "none";
}

public class WebAuthnRelyingParty
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class WebAuthnUser
{
    /// <summary>
    /// The user handle, base64.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public class WebAuthnPubKeyCredParam
{
    public string Type { get; set; } = "public-key";

    /// <summary>
    /// COSE algorithm number, for example -7 for ES256.
    /// </summary>
    public int Alg { get; set; }
}

public class WebAuthnCredentialDescriptor
{
    public string Type { get; set; } = "public-key";

    /// <summary>
    /// The credential id, base64.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string[]? Transports { get; set; }
}

public class WebAuthnAuthenticatorSelection
{
    public string? AuthenticatorAttachment { get; set; }
    public string? ResidentKey { get; set; }
    public bool RequireResidentKey { get; set; }
    public string? UserVerification { get; set; }
}

/// <summary>
/// Options for navigator.credentials.get; the challenge is "challengeId:base64".
/// </summary>
public class WebAuthnCredentialRequestOptions
{
    public string Challenge { get; set; } = string.Empty;
    public int Timeout { get; set; }
    public string RpId { get; set; } = string.Empty;
    public List<WebAuthnCredentialDescriptor> AllowCredentials { get; set; } = new();
    public string? UserVerification { get; set; }
}

/// <summary>
/// Who registers a key, and which authenticators may be used.
/// </summary>
public class WebAuthnRegistrationRequest
{
    public string Username { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public bool RequireResidentKey { get; set; }
    public string UserVerification { get; set; } = "preferred";

    /// <summary>
    /// Authenticator kinds offered: "platform", "cross-platform" or both.
    /// </summary>
    public List<string> AuthenticatorSelection { get; set; } = new();
}

/// <summary>
/// The browser's answer to a registration: Id is "challengeId:credentialId", RawId the credential
/// id in base64, with the client data and the attestation object.
/// </summary>
public class WebAuthnRegistrationResponse
{
    public string Id { get; set; } = string.Empty;
    public string RawId { get; set; } = string.Empty;
    public string[]? Transports { get; set; }

    /// <summary>
    /// The client data JSON, base64.
    /// </summary>
    public string ClientDataJson { get; set; } = string.Empty;

    /// <summary>
    /// The CBOR attestation object, base64.
    /// </summary>
    public string AttestationObject { get; set; } = string.Empty;
}

/// <summary>
/// Who signs in with a key.
/// </summary>
public class WebAuthnAuthenticationRequest
{
    public string Username { get; set; } = string.Empty;
    public string UserVerification { get; set; } = "preferred";
}

/// <summary>
/// The browser's answer to a sign-in: Id is "challengeId:credentialId", RawId the credential id in
/// base64, with the client data, the authenticator data and the signature.
/// </summary>
public class WebAuthnAuthenticationResponse
{
    public string Id { get; set; } = string.Empty;
    public string RawId { get; set; } = string.Empty;

    /// <summary>
    /// The client data JSON, base64.
    /// </summary>
    public string ClientDataJson { get; set; } = string.Empty;

    /// <summary>
    /// The authenticator data, base64.
    /// </summary>
    public string AuthenticatorData { get; set; } = string.Empty;

    /// <summary>
    /// The signature over the authenticator data and the client data's SHA-256 hash, base64.
    /// </summary>
    public string Signature { get; set; } = string.Empty;
}
