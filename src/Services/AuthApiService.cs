/*
 * Wraps each remote authentication endpoint in an async method that posts or gets JSON and turns
 * the outcome into an ApiResponse instead of throwing. Every method follows the same path. It
 * sends the request through the shared HttpClient using the shared serializer options. On a
 * success status it reads the body into the result type, or returns a fixed success object. On any
 * other status it returns an error carrying the status code. Transport exceptions map to 503 and
 * any other exception maps to 500. Logout is the one exception to this pattern and reports success
 * even when the call throws.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Holds no per-user state, so one instance can serve calls in any order; token handling is left to
/// the caller, which passes tokens in and receives them in AuthResponse.
/// </summary>
public class AuthApiService : IAuthApiService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<AuthApiService> _logger;
    /// <summary>
    /// Built once in the constructor and reused for every request body and response body, so
    /// changing it changes the wire format of all endpoints.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly string _baseUrl;

    public AuthApiService(
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<AuthApiService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        // When the configuration key is missing, a built-in fallback URL is used instead, so the
        // constructor does not fail on an empty configuration.
        _baseUrl = configuration["AuthServer:BaseUrl"] ?? "https://auth.vendor.example";
        _httpClient.BaseAddress = new Uri(_baseUrl);
        
        // Outgoing properties are written in camelCase, so Username becomes "username". Incoming
        // property names match regardless of case.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        // Set default headers
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
    }

    /// <summary>
    /// Posts the login request and returns the server's AuthResponse on success. On failure it
    /// tries to pull a readable message out of the error body before falling back to the raw text.
    /// </summary>
    public async Task<ApiResponse<AuthResponse>> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Attempting login for user: {Username}", request.Username);

            var response = await _httpClient.PostAsJsonAsync("api/auth/login", request, _jsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // The null-forgiving operator only affects the compiler, so a literal "null" body
                // would pass null into CreateSuccess.
                var authResponse = await response.Content.ReadFromJsonAsync<AuthResponse>(_jsonOptions, cancellationToken);
                _logger.LogInformation("Login successful for user: {Username}", request.Username);
                return ApiResponse<AuthResponse>.CreateSuccess(authResponse!);
            }
            else
            {
                // The body is read as a string first, so the same text can be parsed below and
                // still returned as-is if parsing throws.
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Login failed for user: {Username}. Status: {StatusCode}", request.Username, response.StatusCode);
                
                try
                {
                    // Dictionary keys are not affected by the case-insensitive or camelCase
                    // options, so only an exact "error" key is found. Values come back as
                    // JsonElement.
                    var errorData = JsonSerializer.Deserialize<Dictionary<string, object>>(errorContent, _jsonOptions);
                    // For {"error":"Bad credentials"} the message is "Bad credentials". For a body
                    // of "null" or JSON without an "error" key, the default text is used.
                    var errorMessage = errorData?.GetValueOrDefault("error")?.ToString() ?? "Login failed";
                    return ApiResponse<AuthResponse>.CreateError(errorMessage, (int)response.StatusCode);
                }
                catch
                {
                    // Reached when the body is not JSON, for example plain text or an empty body.
                    // The unparsed text becomes the message, so an empty body yields an empty
                    // message.
                    return ApiResponse<AuthResponse>.CreateError(errorContent, (int)response.StatusCode);
                }
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error during login");
            // HttpRequestException covers failures such as a refused connection or a DNS lookup
            // failure, where no status code exists. These are reported as 503.
            return ApiResponse<AuthResponse>.CreateError($"Network error: {ex.Message}", 503);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during login");
            // Cancellation and HttpClient timeouts raise OperationCanceledException rather than
            // HttpRequestException, so they also end up here as 500 results.
            return ApiResponse<AuthResponse>.CreateError($"Unexpected error: {ex.Message}", 500);
        }
    }

    /// <summary>
    /// Works the same way as LoginAsync against the registration endpoint, with "Registration
    /// failed" as the default message when the error body has no "error" key.
    /// </summary>
    public async Task<ApiResponse<AuthResponse>> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Attempting registration for user: {Username}", request.Username);

            var response = await _httpClient.PostAsJsonAsync("api/auth/register", request, _jsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var authResponse = await response.Content.ReadFromJsonAsync<AuthResponse>(_jsonOptions, cancellationToken);
                _logger.LogInformation("Registration successful for user: {Username}", request.Username);
                return ApiResponse<AuthResponse>.CreateSuccess(authResponse!);
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Registration failed for user: {Username}. Status: {StatusCode}", request.Username, response.StatusCode);
                
                try
                {
                    var errorData = JsonSerializer.Deserialize<Dictionary<string, object>>(errorContent, _jsonOptions);
                    var errorMessage = errorData?.GetValueOrDefault("error")?.ToString() ?? "Registration failed";
                    return ApiResponse<AuthResponse>.CreateError(errorMessage, (int)response.StatusCode);
                }
                catch
                {
                    return ApiResponse<AuthResponse>.CreateError(errorContent, (int)response.StatusCode);
                }
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error during registration");
            return ApiResponse<AuthResponse>.CreateError($"Network error: {ex.Message}", 503);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during registration");
            return ApiResponse<AuthResponse>.CreateError($"Unexpected error: {ex.Message}", 500);
        }
    }

    /// <summary>
    /// Posts with no content at all. Unlike login, a failure returns the raw error body without
    /// trying to parse it as JSON.
    /// </summary>
    public async Task<ApiResponse<AuthResponse>> CreateAnonymousSessionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Creating anonymous session");

            var response = await _httpClient.PostAsync("api/auth/anonymous", null, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var authResponse = await response.Content.ReadFromJsonAsync<AuthResponse>(_jsonOptions, cancellationToken);
                _logger.LogInformation("Anonymous session created successfully");
                return ApiResponse<AuthResponse>.CreateSuccess(authResponse!);
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Failed to create anonymous session. Status: {StatusCode}", response.StatusCode);
                return ApiResponse<AuthResponse>.CreateError(errorContent, (int)response.StatusCode);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error creating anonymous session");
            return ApiResponse<AuthResponse>.CreateError($"Network error: {ex.Message}", 503);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error creating anonymous session");
            return ApiResponse<AuthResponse>.CreateError($"Unexpected error: {ex.Message}", 500);
        }
    }

    /// <summary>
    /// Sends the refresh token in the request body, not in a header. The result has the same shape
    /// as login, so callers can replace their stored tokens with it.
    /// </summary>
    public async Task<ApiResponse<AuthResponse>> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Refreshing authentication token");

            // The anonymous object serializes as {"refreshToken":"<value>"}; its property name is
            // already camelCase.
            var request = new { refreshToken };
            var response = await _httpClient.PostAsJsonAsync("api/auth/refresh", request, _jsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var authResponse = await response.Content.ReadFromJsonAsync<AuthResponse>(_jsonOptions, cancellationToken);
                _logger.LogInformation("Token refresh successful");
                return ApiResponse<AuthResponse>.CreateSuccess(authResponse!);
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Token refresh failed. Status: {StatusCode}", response.StatusCode);
                return ApiResponse<AuthResponse>.CreateError(errorContent, (int)response.StatusCode);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error refreshing token");
            return ApiResponse<AuthResponse>.CreateError($"Network error: {ex.Message}", 503);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error refreshing token");
            return ApiResponse<AuthResponse>.CreateError($"Unexpected error: {ex.Message}", 500);
        }
    }

    /// <summary>
    /// The success payload is a fresh {success = true} object rather than anything read from the
    /// response. Only a non-success status produces an error result.
    /// </summary>
    public async Task<ApiResponse<object>> LogoutAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Logging out user");

            var response = await _httpClient.PostAsync("api/auth/logout", null, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Logout successful");
                return ApiResponse<object>.CreateSuccess(new { success = true });
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Logout failed. Status: {StatusCode}", response.StatusCode);
                return ApiResponse<object>.CreateError(errorContent, (int)response.StatusCode);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error during logout");
            // Return success even on network error for logout (local logout)
            return ApiResponse<object>.CreateSuccess(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during logout");
            // Return success even on unexpected error for logout (local logout)
            return ApiResponse<object>.CreateSuccess(new { success = true });
        }
    }

    /// <summary>
    /// Attaches the token to this one request message, so the client's default headers stay
    /// unchanged for other calls. The using statement disposes the message after the call.
    /// </summary>
    public async Task<ApiResponse<UserValidationResponse>> ValidateTokenAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Validating access token");

            using var request = new HttpRequestMessage(HttpMethod.Get, "api/auth/validate");
            request.Headers.Add("Authorization", $"Bearer {accessToken}");

            var response = await _httpClient.SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var validationResponse = await response.Content.ReadFromJsonAsync<UserValidationResponse>(_jsonOptions, cancellationToken);
                _logger.LogDebug("Token validation successful");
                return ApiResponse<UserValidationResponse>.CreateSuccess(validationResponse!);
            }
            else
            {
                _logger.LogDebug("Token validation failed. Status: {StatusCode}", response.StatusCode);
                // The server's error body is not read. Every rejection returns the fixed text
                // "Invalid token" together with the real status code.
                return ApiResponse<UserValidationResponse>.CreateError("Invalid token", (int)response.StatusCode);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error validating token");
            return ApiResponse<UserValidationResponse>.CreateError($"Network error: {ex.Message}", 503);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error validating token");
            return ApiResponse<UserValidationResponse>.CreateError($"Unexpected error: {ex.Message}", 500);
        }
    }

    /// <summary>
    /// The request travels only in the JSON body. On success the server's body is ignored and
    /// {success = true} is returned; on failure the raw body becomes the message.
    /// </summary>
    public async Task<ApiResponse<object>> ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Changing password for user");

            var response = await _httpClient.PostAsJsonAsync("api/auth/change-password", request, _jsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Password change successful");
                return ApiResponse<object>.CreateSuccess(new { success = true });
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Password change failed. Status: {StatusCode}", response.StatusCode);
                return ApiResponse<object>.CreateError(errorContent, (int)response.StatusCode);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error changing password");
            return ApiResponse<object>.CreateError($"Network error: {ex.Message}", 503);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error changing password");
            return ApiResponse<object>.CreateError($"Unexpected error: {ex.Message}", 500);
        }
    }

    /// <summary>
    /// Posts the request to the forgot-password endpoint and follows the same success and error
    /// handling as ChangePasswordAsync.
    /// </summary>
    public async Task<ApiResponse<object>> ForgotPasswordAsync(ForgotPasswordRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Requesting password reset");

            var response = await _httpClient.PostAsJsonAsync("api/auth/forgot-password", request, _jsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Password reset request successful");
                return ApiResponse<object>.CreateSuccess(new { success = true });
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Password reset request failed. Status: {StatusCode}", response.StatusCode);
                return ApiResponse<object>.CreateError(errorContent, (int)response.StatusCode);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error requesting password reset");
            return ApiResponse<object>.CreateError($"Network error: {ex.Message}", 503);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error requesting password reset");
            return ApiResponse<object>.CreateError($"Unexpected error: {ex.Message}", 500);
        }
    }

    /// <summary>
    /// Posts the request to the reset-password endpoint and follows the same success and error
    /// handling as ChangePasswordAsync.
    /// </summary>
    public async Task<ApiResponse<object>> ResetPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Resetting password");

            var response = await _httpClient.PostAsJsonAsync("api/auth/reset-password", request, _jsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Password reset successful");
                return ApiResponse<object>.CreateSuccess(new { success = true });
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Password reset failed. Status: {StatusCode}", response.StatusCode);
                return ApiResponse<object>.CreateError(errorContent, (int)response.StatusCode);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error resetting password");
            return ApiResponse<object>.CreateError($"Network error: {ex.Message}", 503);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error resetting password");
            return ApiResponse<object>.CreateError($"Unexpected error: {ex.Message}", 500);
        }
    }
}

/// <summary>
/// The JSON shape read by ValidateTokenAsync. Property names are matched without regard to case.
/// </summary>
public class UserValidationResponse
{
    public bool IsValid { get; set; }
    public string? Username { get; set; }
    public string? UserId { get; set; }
    /// <summary>
    /// Starts as an empty list, so a response without a roles field leaves it empty rather than
    /// null.
    /// </summary>
    public List<string> Roles { get; set; } = new();
}
