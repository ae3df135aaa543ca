/*
 * PGP audit events covering key registration, key revocation and primary choice, login challenges,
 * identity checks, two-factor toggling and policy updates.
 */
namespace MelnoLia.Auth.Models;

public enum PgpAuditAction
{
    RegistrationStarted,
    RegistrationCompleted,
    RegistrationFailed,
    KeyRevokedByUser,
    KeyRevokedByAdmin,
    KeySetAsPrimary,
    AuthChallengeCreated,
    AuthVerificationSucceeded,
    AuthVerificationFailed,
    IdentityVerificationRequested,
    IdentityVerificationSucceeded,
    IdentityVerificationFailed,
    TwoFactorEnabled,
    TwoFactorDisabled,
    PolicyUpdated
}
