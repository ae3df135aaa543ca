using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Service for YubiKey/WebAuthn operations
/// </summary>
public interface IYubiKeyService
{
    /// <summary>
    /// Checks if WebAuthn is supported in the current context
    /// </summary>
    /// <returns>True if supported</returns>
    Task<bool> IsWebAuthnSupportedAsync();

    /// <summary>
    /// Gets registered YubiKey devices for current user
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of registered devices</returns>
    Task<List<AuthDevice>> GetRegisteredDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers a new YubiKey device
    /// </summary>
    /// <param name="deviceName">Device name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Registered device</returns>
    Task<AuthDevice?> RegisterYubiKeyAsync(string deviceName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a registered YubiKey device
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if removed successfully</returns>
    Task<bool> RemoveDeviceAsync(string deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tests a YubiKey device
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if test successful</returns>
    Task<bool> TestDeviceAsync(string deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets device as primary
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if updated successfully</returns>
    Task<bool> SetPrimaryDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
}
