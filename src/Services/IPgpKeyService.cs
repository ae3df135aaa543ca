/*
 * Declares PGP key operations for two-factor login and identity checks. These are a two-step key
 * registration, listing keys, user and admin revocation, choosing a primary key, login challenges
 * and identity challenges, each created then verified, plus key parsing, policy checks, admin
 * statistics, audit queries and policy access. Most calls also take an optional IP address and
 * user agent.
 */
using MelnoLia.Auth.Models;

namespace MelnoLia.Auth.Services;

public interface IPgpKeyService
{
    // Registration
    Task<PgpRegistrationChallengeResponse> BeginKeyRegistrationAsync(
        string userId,
        PgpKeyRegistrationRequest request,
        string? ipAddress = null,
        string? userAgent = null);
    
    /// <summary>
    /// Second registration step for the same user id, after BeginKeyRegistrationAsync has returned
    /// its challenge.
    /// </summary>
    Task<PgpRegistrationResponse> CompleteKeyRegistrationAsync(
        string userId,
        PgpRegistrationCompleteRequest request,
        string? ipAddress = null,
        string? userAgent = null);
    
    // Key management
    Task<List<UserPgpKeySummary>> GetUserKeysAsync(string userId);
    
    /// <summary>
    /// Owner revocation; AdminRevokeKeyAsync below takes the acting admin's id instead of the key
    /// owner's.
    /// </summary>
    Task<bool> RevokeKeyAsync(
        string userId,
        string keyId,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null);
    
    Task<bool> AdminRevokeKeyAsync(
        string adminUserId,
        string keyId,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null);
    
    /// <summary>
    /// Chooses which of the user's keys, listed by GetUserKeysAsync, is primary.
    /// </summary>
    Task<bool> SetPrimaryKeyAsync(
        string userId,
        string keyId,
        string? ipAddress = null,
        string? userAgent = null);
    
    // User 2FA status
    Task<bool> HasPgpKeyAsync(string userId);
    
    /// <summary>
    /// Asked apart from HasPgpKeyAsync: holding a key and having PGP two-factor on are separate
    /// questions.
    /// </summary>
    Task<bool> IsPgp2FAEnabledAsync(string userId);
    
    // Authentication
    Task<PgpAuthChallengeResponse> CreateAuthChallengeAsync(
        string userId,
        PgpAuthChallengeRequest? request = null,
        string? ipAddress = null,
        string? userAgent = null);
    
    /// <summary>
    /// Checks the answer to a CreateAuthChallengeAsync challenge, whose own request argument may be
    /// null, and returns a result object rather than a bool.
    /// </summary>
    Task<PgpVerificationResult> VerifyAuthChallengeAsync(
        string userId,
        PgpAuthVerifyRequest request,
        string? ipAddress = null,
        string? userAgent = null);
    
    // Identity verification
    Task<PublicPgpKeyInfo?> GetPublicKeyAsync(string identifier);
    
    /// <summary>
    /// Identity challenges take no user id; the request names whom to check, and GetPublicKeyAsync
    /// looks keys up by a general identifier.
    /// </summary>
    Task<PgpIdentityChallengeResponse> CreateIdentityChallengeAsync(
        PgpIdentityChallengeRequest request,
        string? ipAddress = null,
        string? userAgent = null);
    
    Task<PgpIdentityVerifyResult> VerifyIdentityChallengeAsync(
        PgpIdentityVerifyRequest request,
        string? ipAddress = null,
        string? userAgent = null);
    
    // Key parsing and validation
    Task<PgpKeyInfo> ParsePublicKeyAsync(string publicKeyArmored);
    
    /// <summary>
    /// Returns validity together with the list of errors, so a caller can report why a parsed key
    /// was refused.
    /// </summary>
    Task<(bool IsValid, List<string> Errors)> ValidateKeyAgainstPolicyAsync(PgpKeyInfo keyInfo);
    
    // Admin functions
    Task<PgpAdminStats> GetAdminStatsAsync();
    
    /// <summary>
    /// Pages start at 1, with 50 users per page by default.
    /// </summary>
    Task<List<PgpUserSummary>> GetPgpUsersAsync(int page = 1, int pageSize = 50);
    
    Task<PgpAuditResponse> GetAuditLogsAsync(PgpAuditQuery query);
    
    Task<PgpPolicy> GetPolicyAsync();
    
    /// <summary>
    /// Replaces the whole policy and takes the id of whoever made the change.
    /// </summary>
    Task<bool> UpdatePolicyAsync(PgpPolicy policy, string updatedBy);
}
