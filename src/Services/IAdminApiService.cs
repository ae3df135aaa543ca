using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

/// <summary>
/// Service for admin API operations
/// </summary>
public interface IAdminApiService
{
    /// <summary>
    /// Gets all users with pagination
    /// </summary>
    /// <param name="pageSize">Page size</param>
    /// <param name="pageNumber">Page number</param>
    /// <param name="searchTerm">Search term</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Paginated users</returns>
    Task<ApiResponse<PagedResult<SilverUser>>> GetUsersAsync(int pageSize = 50, int pageNumber = 1, string? searchTerm = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user by ID
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User information</returns>
    Task<ApiResponse<SilverUser>> GetUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new user
    /// </summary>
    /// <param name="user">User information</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created user</returns>
    Task<ApiResponse<SilverUser>> CreateUserAsync(SilverUser user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates user information
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="user">Updated user information</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated user</returns>
    Task<ApiResponse<SilverUser>> UpdateUserAsync(string userId, SilverUser user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a user
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Deletion result</returns>
    Task<ApiResponse<object>> DeleteUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enforces YubiKey requirement for super administrators
    /// </summary>
    /// <param name="enforce">Whether to enforce requirement</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Update result</returns>
    Task<ApiResponse<object>> EnforceYubiKeyForSuperAdminAsync(bool enforce, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets system audit log
    /// </summary>
    /// <param name="fromDate">From date filter</param>
    /// <param name="toDate">To date filter</param>
    /// <param name="userId">User ID filter</param>
    /// <param name="eventType">Event type filter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>System audit entries</returns>
    Task<ApiResponse<List<AuditLogEntry>>> GetSystemAuditLogAsync(DateTime? fromDate = null, DateTime? toDate = null, string? userId = null, string? eventType = null, CancellationToken cancellationToken = default);
}
