using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Service for WebAuthn API operations
/// </summary>
public interface IWebAuthnApiService
{
    /// <summary>
    /// Begins WebAuthn login challenge
    /// </summary>
    /// <param name="request">WebAuthn login request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Challenge response</returns>
    Task<ApiResponse<WebAuthnChallengeResponse>> BeginLoginAsync(WebAuthnLoginRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes WebAuthn login with response
    /// </summary>
    /// <param name="request">WebAuthn completion request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Authentication response</returns>
    Task<ApiResponse<AuthResponse>> CompleteLoginAsync(WebAuthnLoginCompleteRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Begins WebAuthn device registration
    /// </summary>
    /// <param name="deviceName">Device name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Challenge response</returns>
    Task<ApiResponse<WebAuthnChallengeResponse>> BeginRegistrationAsync(string deviceName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes WebAuthn device registration
    /// </summary>
    /// <param name="request">Registration completion request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Registered device</returns>
    Task<ApiResponse<AuthDevice>> CompleteRegistrationAsync(WebAuthnLoginCompleteRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets registered authentication devices
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of registered devices</returns>
    Task<ApiResponse<List<AuthDevice>>> GetDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an authentication device
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Removal result</returns>
    Task<ApiResponse<object>> RemoveDeviceAsync(string deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tests an authentication device
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Test result</returns>
    Task<ApiResponse<object>> TestDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
}
