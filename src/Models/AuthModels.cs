using System.ComponentModel.DataAnnotations;

namespace MelnoLia.Auth.Models;

/// <summary>
/// A signed-in user, read from the access token's claims.
/// </summary>
public class SilverUser
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Bio { get; set; }
    public bool IsAnonymous { get; set; }
    public bool IsActive { get; set; } = true;
    public string? SessionId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Starts empty, so a token without role claims gives no roles rather than null.
    /// </summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// Starts as default settings, so callers can read it without a null check.
    /// </summary>
    public PrivacySettings Privacy { get; set; } = new();
}

/// <summary>
/// Result of an identity-server call: the payload on success, otherwise a message and the status
/// code.
/// </summary>
/// <typeparam name="T">Payload type</typeparam>
public class ApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? ErrorMessage { get; set; }
    public int StatusCode { get; set; }

    public static ApiResponse<T> CreateSuccess(T data) =>
        new() { Success = true, Data = data, StatusCode = 200 };

    public static ApiResponse<T> CreateError(string errorMessage, int statusCode) =>
        new() { Success = false, ErrorMessage = errorMessage, StatusCode = statusCode };
}

/// <summary>
/// Token pair the identity server issues on login, registration, guest sessions and refresh.
/// </summary>
public class AuthResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// Outcome of a sign-in, registration or guest session as the components see it.
/// </summary>
public class AuthenticationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public SilverUser? User { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? ExpiresAt { get; set; }

    public static AuthenticationResult CreateSuccess(SilverUser user, string accessToken, string refreshToken, DateTime expiresAt) =>
        new() { Success = true, User = user, AccessToken = accessToken, RefreshToken = refreshToken, ExpiresAt = expiresAt };

    public static AuthenticationResult CreateFailure(string errorMessage) =>
        new() { Success = false, ErrorMessage = errorMessage };
}

/// <summary>
/// Body of api/auth/login; both fields are required by the login form.
/// </summary>
public class LoginRequest
{
    [Required(ErrorMessage = "Username is required")]
    public string Username { get; set; } = string.Empty;

    [Required(ErrorMessage = "Password is required")]
    public string Password { get; set; } = string.Empty;

    public bool RememberMe { get; set; }
}

/// <summary>
/// Body of api/auth/register. Email and display name are sent only with consent.
/// </summary>
public class RegisterRequest
{
    [Required(ErrorMessage = "Username is required")]
    public string Username { get; set; } = string.Empty;

    [Required(ErrorMessage = "Password is required")]
    public string Password { get; set; } = string.Empty;

    [Required(ErrorMessage = "Please confirm your password")]
    public string ConfirmPassword { get; set; } = string.Empty;

    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public PrivacySettings PrivacySettings { get; set; } = new();
}

/// <summary>
/// Body of api/auth/change-password.
/// </summary>
public class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>
/// Body of api/auth/forgot-password: the account to send a reset token for.
/// </summary>
public class ForgotPasswordRequest
{
    public string Username { get; set; } = string.Empty;
}

/// <summary>
/// Body of api/auth/reset-password: the reset token and the new password.
/// </summary>
public class ResetPasswordRequest
{
    public string Token { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>
/// One recorded privacy action of a user.
/// </summary>
public class AuditLogEntry
{
    public string UserId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public AuditCategory Category { get; set; }
    public bool Success { get; set; }
}
