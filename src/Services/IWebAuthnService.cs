/*
 * Declares WebAuthn registration and login as begin and complete pairs. Each begin returns options
 * for the browser, and each complete returns an AuthenticationResult. Credentials can then be
 * listed, removed, renamed and checked for ownership.
 */
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

public interface IWebAuthnService
{
    // Registration Operations
    Task<WebAuthnCredentialCreateOptions> BeginRegistrationAsync(WebAuthnRegistrationRequest request);
    Task<AuthenticationResult> CompleteRegistrationAsync(string username, WebAuthnRegistrationResponse response);

    // Authentication Operations
    Task<WebAuthnCredentialRequestOptions> BeginAuthenticationAsync(WebAuthnAuthenticationRequest request);
    /// <summary>
    /// Takes only the authenticator response, with no username, unlike CompleteRegistrationAsync.
    /// </summary>
    Task<AuthenticationResult> CompleteAuthenticationAsync(WebAuthnAuthenticationResponse response);

    // Credential Management
    Task<List<WebAuthnCredential>> GetUserCredentialsAsync(string userId);
    Task<bool> RemoveCredentialAsync(string userId, string credentialId);
    Task<bool> UpdateCredentialNicknameAsync(string userId, string credentialId, string nickname);

    // Utility Operations
    Task<bool> HasCredentialsAsync(string userId);
    Task<WebAuthnCredential?> GetCredentialAsync(string credentialId);
    /// <summary>
    /// Ties a credential id to a user id; GetCredentialAsync looks one up by id alone.
    /// </summary>
    Task<bool> VerifyCredentialOwnershipAsync(string userId, string credentialId);
}
